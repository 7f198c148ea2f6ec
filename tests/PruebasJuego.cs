/*
 * Tests Programa.Jugar, the VentanaPantalla dialog and the Vigilante. It runs shell scripts and
 * sleep processes in the temporary folder and checks the resulting files, the returned choices and
 * the callback messages.
 */
using System;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

public class PruebasJuego
{
    [Fact]
    public void Jugar_ajusta_ddraw_borra_logos_y_abre_el_cliente()
    {
        string dir = Comun.CarpetaNueva();
        File.WriteAllLines(dir + "ddraw.ini", new[] { "[ddraw]", "windowed=false", "width=640", "maxfps=60", "[otros]", "width=5" });
        string gm = Path.Combine(dir, "data", "GuildMark");
        Directory.CreateDirectory(gm);
        File.WriteAllText(Path.Combine(gm, "clan.spr"), "logo");
        File.WriteAllText(Path.Combine(dir, "data", "checkguildmark.cfg"), "visto");
        Comun.Script(dir + "Client.exe", "echo \"$@\" > argumentos.txt");

        Process p = Programa.Jugar("normal");

        Assert.True(p.WaitForExit(10000));
        // The script echoes its arguments, so this checks the exact command line passed to
        // Client.exe.
        Assert.Equal("NetComCB 1 1 " + Programa.CLAVE, File.ReadAllText(dir + "argumentos.txt").Trim());
        // Only the [ddraw] section is rewritten: existing keys get new values in place, missing
        // keys are appended at the end of that section, and width under [otros] stays 5.
        Assert.Equal(new[] { "[ddraw]", "windowed=true", "width=800", "maxfps=60",
            "posY=-32000", "posX=-32000", "border=true", "height=600", "fullscreen=false", "[otros]", "width=5" },
            File.ReadAllLines(dir + "ddraw.ini"));
        // The guild mark files and checkguildmark.cfg are removed before the client starts.
        Assert.Empty(Directory.GetFiles(gm));
        Assert.False(File.Exists(Path.Combine(dir, "data", "checkguildmark.cfg")));
    }

    [Fact]
    public void VentanaPantalla_clic_elige_Enter_confirma_y_Escape_no_elige()
    {
        VentanaPantalla v = new VentanaPantalla("normal");
        v.Show();
        // A single click both records the choice and hides the window.
        Comun.Clic(Comun.Boton(v, "Ventana grande"));
        Assert.Equal("grande", v.Elegido);
        Assert.False(v.Visible);

        foreach (Keys k in new[] { Keys.Return, Keys.Escape })
        {
            v = new VentanaPantalla("normal");
            v.Show();
            // OnKeyDown is raised directly. Enter confirms the current mode and Escape leaves
            // Elegido null; both hide the window.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(v, new object[] { new KeyEventArgs(k) });
            Assert.Equal(k == Keys.Return ? "normal" : null, v.Elegido);
            Assert.False(v.Visible);
        }
    }

    [Fact]
    public void Vigilante_avisa_y_a_los_30_s_cierra_el_juego()
    {
        string dir = Comun.CarpetaNueva();
        // A renamed copy of sleep gives the Vigilante a running process that it must detect.
        Process.Start("cp", "/bin/sleep " + dir + "cheatengine2").WaitForExit();
        Process trampa = Process.Start(dir + "cheatengine2", "120");
        Process juego = Process.Start("sleep", "120");
        List<string> avisos = new List<string>();
        string cerrado = null;
        ManualResetEvent terminado = new ManualResetEvent(false);
        Vigilante v = new Vigilante();
        v.Aviso = delegate(string m) { lock (avisos) avisos.Add(m); };
        v.Cerrado = delegate(string m) { cerrado = m; };
        v.Terminado = delegate { terminado.Set(); };
        try
        {
            v.Agregar(juego);
            // Terminado must fire within 60 s, after the 30 s grace period has ended with the game
            // killed.
            Assert.True(terminado.WaitOne(60000));
            Assert.True(juego.HasExited);
            Assert.Equal("Se detectó Cheat Engine.\nCiérralo para seguir jugando: el juego se cerrará en 30 s.", avisos[0]);
            // The last warning is empty, which Principal's MostrarAviso uses to hide its banner.
            Assert.Equal("", avisos[avisos.Count - 1]);
            Assert.Equal("Se cerró el juego porque estaba abierto Cheat Engine.\nCiérralo para volver a jugar.", cerrado);
        }
        finally { trampa.Kill(); }
    }
}

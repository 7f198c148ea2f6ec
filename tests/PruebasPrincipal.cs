/*
 * Tests the paths Principal takes when a check ends: replacing the running launcher with a .nuevo
 * one and starting it, and playing after an offline check while closing only hides the window
 * until the game ends.
 */
using System.IO;
using Xunit;

public class PruebasPrincipal
{
    [Fact]
    public void Lanzador_nuevo_reemplaza_al_que_corre_y_se_inicia()
    {
        string dir = Comun.CarpetaNueva();
        File.WriteAllText(dir + "Lanzador.exe", "el que corre");
        File.WriteAllText(dir + "Lanzador.exe.viejo", "uno anterior");
        Comun.Script(dir + "Lanzador.exe.nuevo", "touch \"" + dir + "iniciado\"");
        Principal f = new Principal(false);
        // Creating the handle gives FinRevision and Close a real window to act on without
        // triggering Shown.
        System.IntPtr h = f.Handle;   // sin mostrarla, que no revise por su cuenta

        f.FinRevision("2.0", true, true);

        // The .nuevo script touches iniciado, which proves the new launcher is the one that was
        // started.
        Assert.True(Comun.Esperar(() => File.Exists(dir + "iniciado"), 10000));
        Assert.Equal("el que corre", File.ReadAllText(dir + "Lanzador.exe.viejo"));
        Assert.False(File.Exists(dir + "Lanzador.exe.nuevo"));
        Assert.True(f.IsDisposed);
    }

    [Fact]
    public void Tras_revisar_se_juega_y_cerrar_oculta_hasta_que_el_juego_termina()
    {
        string dir = Comun.CarpetaNueva();
        Comun.Script(dir + "Client.exe", "sleep 3");
        Principal f = new Principal(false);
        f.Show();
        BotonMF jugar = Comun.Boton(f, "Jugar");
        Assert.False(jugar.Enabled);

        // aqui no hay servidor: la revision termina sin conexion
        Assert.True(Comun.Esperar(() => jugar.Enabled, 90000));
        Comun.Clic(jugar);
        // ddraw.ini is written by Programa.Jugar, which shows the click reached it.
        Assert.True(File.Exists(dir + "ddraw.ini"));
        f.Close();

        // Closing with a game running only hides the window; disposal follows once the 3 s script
        // exits.
        Assert.False(f.IsDisposed);
        Assert.False(f.Visible);
        Assert.True(Comun.Esperar(() => f.IsDisposed, 20000));
    }
}

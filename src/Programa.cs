/*
 * Entry point and shared helpers for the launcher: server and game connection constants, paths
 * under the executable's folder, a small key=value ini, starting the game client, and JSON and
 * colour helpers used by the updater and the windows. Main deletes leftovers, optionally shows a
 * screen-mode picker whose choice is stored in the ini, then runs the main window. Jugar writes
 * the chosen display mode into ddraw.ini and clears clan logos before starting the client with
 * fixed arguments.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Security.Principal;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;

static class Programa
{
    public const string URL_BASE   = "https://launcher.example/juego/";      // donde esta todo en linea
    public const string URL_DIRECTA = "http://game.launcher.example/juego/";  // sin HTTPS
    public const string HOST_JUEGO = "game.launcher.example";
    public const int    PUERTO_JUEGO = 21871;
    public const string CLAVE      = "CLAVE_CLIENTE_PLACEHOLDER";
    public const string URL_SENAL  = "http://game.launcher.example:8090/senal";

    /// <summary>
    /// Every path the launcher reads or writes is resolved against this folder.
    /// </summary>
    public static string Dir = AppDomain.CurrentDomain.BaseDirectory;
    public static string ExeNombre = Path.GetFileName(Application.ExecutablePath);
    public static string IniLanzador { get { return Path.Combine(Dir, "lanzador.ini"); } }   // version, modo
    public static string IniDdraw    { get { return Path.Combine(Dir, "ddraw.ini"); } }
    public static string Cache       { get { return Path.Combine(Dir, "lanzador_cache"); } } // noticias e imagenes

    // url que respondio en el último intento (para no perder tiempo probando cada vez)
    public static string BaseQueFunciono = null;

    [STAThread]
    static void Main(string[] args)
    {
        // borrar restos de una actualizacion anterior
        try { foreach (string f in Directory.GetFiles(Dir, "*.viejo")) File.Delete(f); } catch { }

        bool elegir = false;
        // Any argument containing "elegir", in any case, opens the picker first.
        foreach (string a in args) if (a.ToLower().Contains("elegir")) elegir = true;

        Application.EnableVisualStyles();
        if (elegir)
        {
            VentanaPantalla pantalla = new VentanaPantalla(LeerIni("modo", "normal"));
            Application.Run(pantalla);
            // A null choice ends the program without showing the main window.
            if (pantalla.Elegido == null) return; // cerró sin elegir
            GuardarIni("modo", pantalla.Elegido);
            // A second message loop starts after the picker's loop has ended.
            Application.Run(new Principal(true));
            return;
        }
        Application.Run(new Principal(false));
    }

    // ---------------- memoria chica (ini) ----------------

    public static string LeerIni(string clave, string defecto)
    {
        try
        {
            if (File.Exists(IniLanzador))
                foreach (string l in File.ReadAllLines(IniLanzador))
                    if (l.StartsWith(clave + "=")) return l.Substring(clave.Length + 1).Trim();
        }
        catch { }
        return defecto;
    }

    public static void GuardarIni(string clave, string valor)
    {
        try
        {
            List<string> lineas = new List<string>();
            bool puesto = false;
            if (File.Exists(IniLanzador))
                foreach (string l in File.ReadAllLines(IniLanzador))
                {
                    // Every line for this key is replaced and blank lines are dropped; the key is
                    // appended if absent. Any error is swallowed and the value is not saved.
                    if (l.StartsWith(clave + "=")) { lineas.Add(clave + "=" + valor); puesto = true; }
                    else if (l.Trim().Length > 0) lineas.Add(l);
                }
            if (!puesto) lineas.Add(clave + "=" + valor);
            File.WriteAllLines(IniLanzador, lineas.ToArray());
        }
        catch { }
    }

    public static string NombreModo(string m)
    {
        if (m == "completa") return "Pantalla completa";
        if (m == "grande")   return "Ventana grande";
        // Any value other than the two known ones falls back to the normal window.
        return "Ventana normal";
    }

    // Los logos de clan se borran antes de entrar, asi cada uno bajara el
    // que corresponde.
    static void LimpiarLogosClan()
    {
        try
        {
            string gm = Path.Combine(Dir, @"data\GuildMark");
            if (Directory.Exists(gm))
                foreach (string f in Directory.GetFiles(gm, "*.spr"))
                {
                    // Each file is deleted on its own, so one locked logo does not stop the rest.
                    try { File.Delete(f); } catch { }
                }
            // el registro de "ya comprobados" del cliente
            string chk = Path.Combine(Dir, @"data\checkguildmark.cfg");
            if (File.Exists(chk)) File.Delete(chk);
        }
        catch { }
    }

    public static Process Jugar(string modo)
    {
        try
        {
            // ddraw.ini is written and logos cleared before the process starts; any failure shows
            // a message and returns null.
            AplicarModo(modo);
            LimpiarLogosClan();
            return Process.Start(new ProcessStartInfo(Path.Combine(Dir, "Client.exe"),
                "NetComCB 1 1 " + CLAVE) { WorkingDirectory = Dir });
        }
        catch (Exception e)
        {
            MessageBox.Show("No se pudo abrir el juego:\n" + e.Message, "RenteRix LAS", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }
    }

    // 800x600 es el minimo; si la pantalla es mas grande se usa 4:3 mas grande
    static Size TamanoGrande()
    {
        // With a 1920x1040 working area: height 900 and width 1200. With a 1024x728 area: 890x668.
        // With an 800x560 area the height would be 500, so it falls back to 800x600.
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        int alto = Math.Min(900, area.Height - 60);
        int ancho = alto * 4 / 3;
        if (ancho > area.Width - 20) { ancho = area.Width - 20; alto = ancho * 3 / 4; }
        if (alto < 600) { ancho = 800; alto = 600; }
        return new Size(ancho, alto);
    }

    static void AplicarModo(string modo)
    {
        Dictionary<string, string> campos = new Dictionary<string, string>();
        if (modo == "completa")
        {
            campos["windowed"] = "true";
            campos["fullscreen"] = "true";
            campos["width"] = "0"; campos["height"] = "0";
            campos["border"] = "false";
        }
        else
        {
            Size t = modo == "grande" ? TamanoGrande() : new Size(800, 600);
            campos["windowed"] = "true";
            campos["fullscreen"] = "false";
            campos["width"] = t.Width.ToString();
            campos["height"] = t.Height.ToString();
            campos["border"] = "true";
        }
        campos["posX"] = "-32000";
        campos["posY"] = "-32000";

        // The same ANSI code page is used to read and write so existing bytes come back unchanged.
        Encoding ansi = Encoding.Default;
        // A missing file starts as a lone "[ddraw]" header.
        string[] lineas = File.Exists(IniDdraw) ? File.ReadAllLines(IniDdraw, ansi) : new string[] { "[ddraw]" };
        bool enDdraw = false;
        HashSet<string> puestos = new HashSet<string>();
        int finSeccion = -1;
        // Only lines inside the [ddraw] section are examined; the scan stops at the next section
        // header and remembers its index.
        for (int i = 0; i < lineas.Length; i++)
        {
            string l = lineas[i].Trim();
            if (l.StartsWith("["))
            {
                if (enDdraw) { finSeccion = i; break; }
                enDdraw = l.ToLower() == "[ddraw]";
                continue;
            }
            if (!enDdraw) continue;
            int eq = l.IndexOf('=');
            // Comment lines and lines without a key before "=" are left as they are.
            if (eq <= 0 || l.StartsWith(";")) continue;
            string clave = l.Substring(0, eq).Trim();
            if (campos.ContainsKey(clave))
            {
                // Known keys are rewritten in place; keys are matched case-sensitively.
                lineas[i] = clave + "=" + campos[clave];
                puestos.Add(clave);
            }
        }
        List<string> fin = new List<string>(lineas);
        foreach (KeyValuePair<string, string> kv in campos)
            if (!puestos.Contains(kv.Key)) fin.Insert(finSeccion < 0 ? fin.Count : finSeccion, kv.Key + "=" + kv.Value);
        File.WriteAllLines(IniDdraw, fin.ToArray(), ansi);
    }

    // ---------------- utilidades visuales ----------------

    public static Image Recurso(string nombre)
    {
        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(nombre);
        // The stream is left open, since Image.FromStream needs it for the life of the image; a
        // missing resource gives null.
        return s != null ? Image.FromStream(s) : null;
    }

    public static void Abrir(string url)
    {
        if (string.IsNullOrEmpty(url)) return;
        // The URL is handed to the shell; errors are ignored.
        try { Process.Start(url); } catch { }
    }

    public static Color ColorDe(Dictionary<string, object> d, string clave, Color defecto)
    {
        object o;
        // Accepts HTML colour strings such as "#RRGGBB" or colour names; a missing key, a
        // non-string or an unparsable value gives defecto.
        try { if (d != null && d.TryGetValue(clave, out o) && o is string) return ColorTranslator.FromHtml((string)o); }
        catch { }
        return defecto;
    }

    public static string Txt(Dictionary<string, object> d, string clave)
    {
        object o;
        // Never returns null: a missing key or null value gives "", so callers compare with ""
        // directly.
        return (d != null && d.TryGetValue(clave, out o) && o != null) ? o.ToString() : "";
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// Vigila los programas de manipulación y memoria mientras hay juegos abiertos.
/// Si detecta uno, da 30 segundos para cerrarlo y, si sigue abierto, cierra el juego.
/// </summary>
class Vigilante
{
    const int SEGUNDOS = 30;
    static readonly string[] NOMBRES = new string[] {
        "cheatengine", "artmoney", "speedhack", "speedgear", "speeder",
        "wpepro", "wpe_pro", "ollydbg", "x32dbg", "x64dbg", "tsearch" };
    static readonly string[] TITULOS = new string[] {
        "Cheat Engine", "ArtMoney", "SpeedGear", "Speed Hack", "WPE PRO",
        "OllyDbg", "x32dbg", "x64dbg", "TSearch" };
    // Navegadores y el explorador: no se revisan, para evitar falsos positivos por el título.
    static readonly string[] NAVEGADORES = new string[] {
        "chrome", "msedge", "firefox", "opera", "brave", "iexplore", "vivaldi", "explorer" };

    public string Version = "";
    public Action<string> Aviso;          // mensaje superior que se muestra al usuario ("" = ninguno)
    public Action<string> Cerrado;        // se cerró el juego: el mensaje para mostrarle
    public Action Terminado;              // ya no hay juegos abiertos

    List<Process> juegos = new List<Process>();
    object cerrojo = new object();
    Timer reloj;
    object enCurso = new object();        // impide que dos revisiones se pisen
    string detectado, pc;
    DateTime ultimaSenal = DateTime.MinValue, desde;

    public Vigilante()
    {
        // Identificador anónimo del PC
        try
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
                // The first 4 hash bytes as hex: bytes 0A 1B 2C 3D give "0A1B2C3D".
                pc = BitConverter.ToString(h, 0, 4).Replace("-", "");
            }
        }
        catch { pc = "?"; }
    }

    /// <summary>True si queda al menos un juego abierto que habíamos lanzado.</summary>
    public bool HayJuegos { get { lock (cerrojo) { Limpiar(); return juegos.Count > 0; } } }

    public void Agregar(Process p)
    {
        lock (cerrojo) { juegos.Add(p); }
        // The next check sends the game count at once.
        ultimaSenal = DateTime.MinValue;     // avisar cuanto antes a estadísticas
        // First check after 1.5 s, then every 5 s; one timer while games remain.
        lock (cerrojo) { if (reloj == null) reloj = new Timer(Revisar, null, 1500, 5000); }
    }

    void Limpiar()
    {
        // A process that can no longer be queried counts as exited.
        juegos.RemoveAll(delegate(Process p) { try { return p.HasExited; } catch { return true; } });
    }

    void Revisar(object o)
    {
        // A tick arriving while a check is still running returns without waiting.
        if (!Monitor.TryEnter(enCurso)) return;      // todavía en marcha: no acumular timers
        try
        {
        int quedan;
        // Clearing the timer under the same lock lets Agregar start a fresh one for the next game.
        lock (cerrojo) { Limpiar(); quedan = juegos.Count; if (quedan == 0) { reloj.Change(-1, -1); reloj = null; } }

        if (quedan == 0)
        {
            if (detectado != null) { detectado = null; Aviso(""); }
            Terminado();
            return;
        }

        string trampa = Buscar();
        if (trampa != null)
        {
            // The countdown restarts and one report is sent only when the tool name changes.
            if (detectado != trampa) { detectado = trampa; desde = DateTime.Now;
                Enviar("trampa=" + Uri.EscapeDataString(trampa)); }
            // Detected 12 s ago gives 18 s left; with 5-second ticks, closing happens on the first
            // check at or past 30 s.
            int t = SEGUNDOS - (int)(DateTime.Now - desde).TotalSeconds;
            if (t <= 0)
            {
                CerrarJuegos(); detectado = null;
                Aviso(""); Cerrado("Se cerró el juego porque estaba abierto " + trampa + ".\nCiérralo para volver a jugar.");
            }
            else Aviso("Se detectó " + trampa + ".\nCiérralo para seguir jugando: el juego se cerrará en " + t + " s.");
        }
        else if (detectado != null) { detectado = null; Aviso(""); }

        // A report with the number of open games, at most once a minute.
        if ((DateTime.Now - ultimaSenal).TotalSeconds >= 60)
        {
            ultimaSenal = DateTime.Now;
            Enviar("j=" + quedan);
        }
        }
        catch { }
        finally { Monitor.Exit(enCurso); }
    }

    static string Buscar()
    {
        // The first matching process wins; its name is checked before its window title.
        foreach (Process p in Process.GetProcesses())
        {
            try
            {
                string n = p.ProcessName.ToLowerInvariant();
                // Los navegadores se omiten: su título no indica trampa
                if (Array.IndexOf(NAVEGADORES, n) >= 0) continue;
                // Lowercase without spaces, so "Cheat Engine" matches "cheatengine"; any name
                // containing a key matches.
                string l = n.Replace(" ", "");
                for (int i = 0; i < NOMBRES.Length; i++)
                    if (l.Contains(NOMBRES[i])) return Bonito(NOMBRES[i]);
                string t = p.MainWindowTitle;
                if (!string.IsNullOrEmpty(t))
                    foreach (string x in TITULOS)
                        if (t.StartsWith(x, StringComparison.OrdinalIgnoreCase)) return x;
            }
            catch { }
            finally { p.Dispose(); }
        }
        return null;
    }

    static string Bonito(string k)
    {
        switch (k)
        {
            case "cheatengine": return "Cheat Engine";
            case "artmoney": return "ArtMoney";
            case "speedhack": return "Speed Hack";
            case "speedgear": return "SpeedGear";
            case "speeder": return "Speeder";
            case "wpepro": case "wpe_pro": return "WPE PRO";
            case "ollydbg": return "OllyDbg";
            case "x32dbg": return "x32dbg";
            case "x64dbg": return "x64dbg";
            case "tsearch": return "TSearch";
        }
        return k;
    }

    void CerrarJuegos()
    {
        List<Process> cola;
        // Copied so the waits below do not hold the lock.
        lock (cerrojo) { cola = new List<Process>(juegos); }
        // All games are asked to close first; each then gets up to 3 s before being killed.
        foreach (Process p in cola) { try { p.CloseMainWindow(); } catch { } }
        // Lo educado es cerrarlo, pero si no obedece, se acaba aquí
        foreach (Process p in cola) { try { if (!p.WaitForExit(3000)) p.Kill(); } catch { } }
    }

    /// <summary>Envía una señal anónima al servidor de estadísticas.</summary>
    void Enviar(string extra)
    {
        // A background thread keeps a slow server from delaying the check or keeping the launcher
        // open; errors are dropped.
        string url = Programa.URL_SENAL + "?pc=" + pc + "&v="
                   + Uri.EscapeDataString(Version ?? "") + "&" + extra;
        (new Thread(delegate()
        {
            try
            {
                HttpWebRequest q = (HttpWebRequest)WebRequest.Create(url);
                q.Timeout = 8000; q.ReadWriteTimeout = 8000;
                q.UserAgent = "MiniFighterLAS-Launcher";
                using (q.GetResponse()) { }
            }
            catch { }
        }) { IsBackground = true }).Start();
    }
}

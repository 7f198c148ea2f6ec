/*
 * Compares the game folder with a server manifest of paths, sizes and MD5 hashes, downloads only
 * the files that are missing or differ, and starts the game client in a chosen window mode. Main
 * can first show a mode picker, whose choice is saved in lanzador.ini, and then runs the main
 * window. Actualizador does all checking and downloading on a background thread and reports only
 * through its Progreso, Noticias and Fin delegates. A cache folder keeps the last manifest, the
 * news JSON and images, and a fingerprint file that lets unchanged files skip rehashing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

//  Lanzador de MiniFighter LAS
//  ---------------------------
//  - Lee version + manifiesto.json del servidor y compara con la carpeta del juego
//    por nombre/tamaño/md5, bajando solo lo que falte (incremental).

static class Programa
{
    public const string URL_BASE = "http://203.0.113.10/mflas/";
    public const string HOST_JUEGO = "203.0.113.10";
    public const int    PUERTO_JUEGO = 21871;
    public const string CLAVE = "CLAVE_PLACEHOLDER";
    public const string URL_SENAL = "http://203.0.113.10:8090/senal";

    /// <summary>
    /// Every ini file, cache path and manifest entry is resolved against this base directory.
    /// </summary>
    public static string Dir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Used to recognise the launcher's own executable among manifest entries, so it is never
    /// overwritten while it runs.
    /// </summary>
    public static string ExeNombre = Path.GetFileName(Application.ExecutablePath);

    public static string IniLanzador { get { return Path.Combine(Dir, "lanzador.ini"); } }
    public static string IniDdraw    { get { return Path.Combine(Dir, "ddraw.ini"); } }
    public static string Cache       { get { return Path.Combine(Dir, "lanzador_cache"); } }

    [STAThread]
    static void Main(string[] args)
    {
        // limpiar .viejo de intentos anteriores
        try { foreach (string v in Directory.GetFiles(Dir, "*.viejo")) File.Delete(v); } catch { }

        // Any argument containing "elegir", in any case (for example "/Elegir"), opens the mode
        // picker before the main window.
        bool elegir = false;
        foreach (string a in args) if (a.ToLower().Contains("elegir")) elegir = true;

        Application.EnableVisualStyles();
        if (elegir)
        {
            VentanaPantalla vp = new VentanaPantalla(LeerIni("modo", "normal"));
            Application.Run(vp);
            // Closing the picker without a choice leaves Elegido null, so the launcher exits
            // without saving a mode or opening the main window.
            if (vp.Elegido == null) return;
            GuardarIni("modo", vp.Elegido);
            Application.Run(new Principal(true));
        }
        else Application.Run(new Principal(false));
    }

    //  ---- lanzador.ini ----
    public static string LeerIni(string clave, string defecto)
    {
        try
        {
            // The first line starting with exactly "clave=" wins, and its value is trimmed. The
            // match is case-sensitive, and leading spaces prevent it. A missing or unreadable file
            // yields defecto.
            if (File.Exists(IniLanzador))
                foreach (string l in File.ReadAllLines(IniLanzador))
                    if (l.StartsWith(clave + "=")) return l.Substring(clave.Length + 1).Trim();
        }
        catch { }
        return defecto;
    }
    public static void GuardarIni(string clave, string valor)
    {
        // Rewrites the whole file. Every matching line is replaced, blank lines are dropped, and
        // the key is appended if absent. For example, "modo=grande", "", "version=3" saved with
        // ("version","4") becomes "modo=grande", "version=4". Errors are swallowed, so a read-only
        // folder silently loses the setting.
        try
        {
            List<string> lineas = new List<string>();
            bool cambiado = false;
            if (File.Exists(IniLanzador))
                foreach (string l in File.ReadAllLines(IniLanzador))
                {
                    if (l.StartsWith(clave + "=")) { lineas.Add(clave + "=" + valor); cambiado = true; }
                    else if (l.Trim().Length > 0) lineas.Add(l);
                }
            if (!cambiado) lineas.Add(clave + "=" + valor);
            File.WriteAllLines(IniLanzador, lineas.ToArray());
        }
        catch { }
    }

    public static string NombreModo(string m)
    {
        // Any unrecognised value, null included, falls to the default label.
        switch (m)
        {
            case "completa": return "Pantalla completa";
            case "grande" : return "Ventana grande";
            default       : return "Ventana normal";
        }
    }

    //  Aplica el modo en ddraw.ini, lanza Client.exe y devuelve el proceso.
    public static Process Jugar(string modo)
    {
        try
        {
            AplicarModo(modo);
            // The client is started from the game folder with a fixed argument prefix followed by
            // CLAVE; the working directory lets it find its relative files.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Dir, "Client.exe"), "NetComCB 1 1 " + CLAVE);
            psi.WorkingDirectory = Dir;
            return Process.Start(psi);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo abrir el juego:\n" + ex.Message, "MiniFighter LAS",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Callers receive null after a failed start and must check for it before using the
            // process.
            return null;
        }
    }

    /// <summary>
    /// Picks a 4:3 size that fits the primary work area, with integer division truncating. For
    /// 1920x1040: h = min(900, 980) = 900 and w = 1200, giving 1200x900. For 1024x728: h = 668 and
    /// w = 890, giving 890x668. When the height comes out below 600 the result is forced to
    /// 800x600, even if that exceeds the screen.
    /// </summary>
    static Size TamanoGrande()
    {
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        int h = Math.Min(900, wa.Height - 60);
        int w = h * 4 / 3;
        if (w > wa.Width - 20) { w = wa.Width - 20; h = w * 3 / 4; }
        if (h < 600) { w = 800; h = 600; }
        return new Size(w, h);
    }

    //  ddraw.ini: ajustes por modo; el resto de los ajustes del usuario se conserva.
    static void AplicarModo(string modo)
    {
        // Full screen writes width and height as 0. Windowed modes write 800x600, or TamanoGrande
        // for "grande". posX and posY are written the same way for every mode.
        Dictionary<string, string> claves = new Dictionary<string, string>();
        if (modo == "completa")
        {
            claves["windowed"] = "true"; claves["fullscreen"] = "true";
            claves["width"] = "0"; claves["height"] = "0"; claves["border"] = "false";
        }
        else
        {
            Size s = (modo == "grande") ? TamanoGrande() : new Size(800, 600);
            claves["windowed"] = "true"; claves["fullscreen"] = "false";
            claves["width"] = s.Width.ToString(); claves["height"] = s.Height.ToString();
            claves["border"] = "true";
        }
        claves["posX"] = "-32000"; claves["posY"] = "-32000";

        // Reading and writing with the same system code page keeps the user's other lines
        // byte-compatible.
        Encoding enc = Encoding.Default;
        // A missing file starts as a lone [ddraw] header, so every key is appended beneath it.
        string[] lineas = File.Exists(IniDdraw) ? File.ReadAllLines(IniDdraw, enc) : new[] { "[ddraw]" };
        bool enDdraw = false; HashSet<string> puestas = new HashSet<string>();
        int inicioSiguiente = -1;
        // Keys are replaced in place only inside the [ddraw] section. The loop stops at the next
        // section header and remembers its index. If the file has no [ddraw] header, nothing is
        // replaced and all keys are appended at the end of the file.
        for (int i = 0; i < lineas.Length; i++)
        {
            string t = lineas[i].Trim();
            if (t.StartsWith("["))
            {
                if (enDdraw) { inicioSiguiente = i; break; }
                enDdraw = (t.ToLower() == "[ddraw]");
                continue;
            }
            if (!enDdraw) continue;
            int eq = t.IndexOf('=');
            // Skips lines without '=', lines with an empty key, and ';' comments.
            if (eq <= 0 || t.StartsWith(";")) continue;
            string k = t.Substring(0, eq).Trim();
            // Keys are compared case-sensitively, so an existing "Width=" line is left alone and a
            // separate "width=" line is added. Duplicate keys within the section are all
            // rewritten.
            if (claves.ContainsKey(k)) { lineas[i] = k + "=" + claves[k]; puestas.Add(k); }
        }
        List<string> salida = new List<string>(lineas);
        // Keys not found are inserted just before the next section header so they stay in [ddraw].
        // Repeated inserts at the same index put each new key before the previous one.
        foreach (var par in claves)
            if (!puestas.Contains(par.Key))
                salida.Insert(inicioSiguiente < 0 ? salida.Count : inicioSiguiente, par.Key + "=" + par.Value);
        File.WriteAllLines(IniDdraw, salida.ToArray(), enc);
    }

    //  Imagen embebida como recurso (por si falta el archivo del usuario).
    public static Image Recurso(string nombre)
    {
        // Looks up a manifest resource by its full name and returns null when no such resource
        // exists.
        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(nombre);
        return (s != null) ? Image.FromStream(s) : null;
    }

    public static void Abrir(string url)
    {
        // Null or empty URLs are ignored, and any failure to open one is swallowed.
        if (string.IsNullOrEmpty(url)) return;
        try { Process.Start(url); } catch { }
    }

    public static Color ColorDe(Dictionary<string, object> d, string clave, Color defecto)
    {
        try
        {
            object v;
            // Only string values are parsed, as HTML colour syntax such as "#FF8800" or a colour
            // name; anything unparsable returns defecto.
            if (d != null && d.TryGetValue(clave, out v) && v is string)
                return ColorTranslator.FromHtml((string)v);
        }
        catch { }
        return defecto;
    }

    public static string Txt(Dictionary<string, object> d, string clave)
    {
        object v;
        // Missing keys and null values give ""; other values come back as text, so a JSON number 1
        // becomes "1".
        if (d == null || !d.TryGetValue(clave, out v) || v == null) return "";
        return v.ToString();
    }
}

class Actualizador
{
    public string UrlBase;
    public Action<string, double> Progreso;              // (texto, 0..1 o -1)
    public Action<Dictionary<string, object>> Noticias;
    public Action<string, bool, bool> Fin;               // (versionActual, hayNet, cambiosRaiz)
    public bool Completa;                                // botón "Reparar completa"
    /// <summary>
    /// Maps a manifest path to {size, UTC write-time ticks, lowercase MD5}. It is read and written
    /// only on the worker thread.
    /// </summary>
    Dictionary<string, string[]> huellas = new Dictionary<string, string[]>();

    string ArchivoHuellas { get { return Path.Combine(Programa.Cache, "huellas.txt"); } }
    string ArchivoManifiesto { get { return Path.Combine(Programa.Cache, "manifiesto.json"); } }

    public void Empezar()
    {
        // Because every delegate is invoked on this worker thread, UI handlers must marshal back
        // themselves. Progreso and Fin are called without null checks, so they must be assigned
        // first. The thread is a background thread, so it never keeps the process alive.
        new System.Threading.Thread(Trabajar) { IsBackground = true }.Start();
    }

    // URL de un archivo, escapando cada parte (sin tocar "/" de las rutas)
    static string UrlDe(string baseUrl, string ruta)
    {
        // Each segment is escaped separately and backslashes become "/", so "data\mi mapa.bin"
        // becomes "data/mi%20mapa.bin".
        string[] partes = ruta.Replace('\\', '/').Split('/');
        for (int i = 0; i < partes.Length; i++) partes[i] = Uri.EscapeDataString(partes[i]);
        return baseUrl + string.Join("/", partes);
    }

    // Descarga todo a memoria (para manifiesto y noticias); tiene que ser chico
    static byte[] Bajar(string url, int espera)
    {
        // The tick-count "t" parameter makes each request URL unique to bypass caches; "&" is used
        // when the URL already has a query.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.Now.Ticks);
        req.Timeout = espera; req.ReadWriteTimeout = espera;
        req.UserAgent = "MiniFighterLAS-Launcher";
        using (WebResponse resp = req.GetResponse())
        using (Stream rs = resp.GetResponseStream())
        using (MemoryStream m = new MemoryStream())
        {
            // The whole body is buffered in memory. Network errors propagate so callers can fall
            // back to cached copies.
            rs.CopyTo(m);
            return m.ToArray();
        }
    }

    // Baja a un archivo temporal y devuelve el md5 (se calcula al vuelo)
    string BajarArchivo(string url, string destino, long total, long yaHecho, long totalTodo, string nombre)
    {
        // Hashing while streaming avoids reading the file a second time.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 20000; req.ReadWriteTimeout = 30000;
        req.UserAgent = "MiniFighterLAS-Launcher";
        using (MD5 md5 = MD5.Create())
        using (WebResponse resp = req.GetResponse())
        using (Stream rs = resp.GetResponseStream())
        using (FileStream fs = new FileStream(destino, FileMode.Create, FileAccess.Write))
        {
            byte[] buf = new byte[64 * 1024];
            int n; long hecho = 0;
            DateTime ultima = DateTime.MinValue;
            while ((n = rs.Read(buf, 0, buf.Length)) > 0)
            {
                fs.Write(buf, 0, n);
                md5.TransformBlock(buf, 0, n, null, 0);
                hecho += n;
                // Progress is throttled to one report per 120 ms. The fraction covers all pending
                // files: 3 MB done before, 1 MB here and 8 MB in total give 0.5.
                if ((DateTime.Now - ultima).TotalMilliseconds > 120)
                {
                    ultima = DateTime.Now;
                    Progreso(
                        "Actualizando  " + nombre,
                        totalTodo > 0 ? (double)(yaHecho + hecho) / totalTodo : 0);
                }
            }
            // The empty final block completes the hash over everything fed so far.
            md5.TransformFinalBlock(buf, 0, 0);
            return Hex(md5.Hash);
        }
    }

    static string Hex(byte[] b)
    {
        StringBuilder sb = new StringBuilder();
        // Produces lowercase hex, two characters per byte. Comparisons against the manifest's "m"
        // are exact, so they are case-sensitive.
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    // MD5 de un archivo local, usando la hoja de huellas para no releerlo: si tamaño + fecha
    // son iguales a los registrados, el md5 sigue siendo el mismo.
    string Md5Local(string ruta, string completo)
    {
        FileInfo fi = new FileInfo(completo);
        if (!fi.Exists) return null;
        string[] h;
        // A matching size and write time reuse the stored hash without reading the file. Repair
        // mode (Completa) always rehashes.
        if (!Completa && huellas.TryGetValue(ruta, out h)
            && h[0] == fi.Length.ToString() && h[1] == fi.LastWriteTimeUtc.Ticks.ToString())
            return h[2];
        using (MD5 md5 = MD5.Create())
        using (FileStream fs = new FileStream(completo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            string m = Hex(md5.ComputeHash(fs));
            huellas[ruta] = new[] { fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), m };
            return m;
        }
    }

    void CargarHuellas()
    {
        try
        {
            if (File.Exists(ArchivoHuellas))
                foreach (string l in File.ReadAllLines(ArchivoHuellas, Encoding.UTF8))
                {
                    string[] p = l.Split('\t');
                    // Lines in the format path<TAB>size<TAB>ticks<TAB>md5; any line without
                    // exactly four fields is ignored, and a later duplicate path overwrites an
                    // earlier one.
                    if (p.Length == 4) huellas[p[0]] = new[] { p[1], p[2], p[3] };
                }
        }
        catch { }
    }

    void GuardarHuellas()
    {
        try
        {
            List<string> l = new List<string>();
            foreach (var kv in huellas) l.Add(kv.Key + "\t" + String.Join("\t", kv.Value));
            File.WriteAllLines(ArchivoHuellas, l.ToArray(), Encoding.UTF8);
        }
        catch { }
    }

    // Ruta del manifiesto -> archivo local; rechaza cualquier cosa fuera de la carpeta
    static string RutaSegura(string ruta)
    {
        // Rejects empty paths, "..", drive colons and rooted paths. The combined full path must
        // then begin with the game folder, compared case-insensitively. "data/x.pak" maps to
        // Dir\data\x.pak, while "../x" returns null.
        if (string.IsNullOrEmpty(ruta) || ruta.Contains("..") || ruta.Contains(":")
            || ruta.StartsWith("/") || ruta.StartsWith("\\")) return null;
        string completo = Path.GetFullPath(Path.Combine(Programa.Dir, ruta.Replace('/', '\\')));
        if (!completo.StartsWith(Path.GetFullPath(Programa.Dir), StringComparison.OrdinalIgnoreCase)) return null;
        return completo;
    }

    void TrabajarNoticias(JavaScriptSerializer js)
    {
        string cacheNoticias = Path.Combine(Programa.Cache, "noticias.json");
        string json = null;
        try
        {
            // A fresh copy is saved to the cache; if downloading fails, the last cached copy is
            // used instead.
            json = Encoding.UTF8.GetString(Bajar(UrlBase + "noticias/noticias.json", 8000));
            File.WriteAllText(cacheNoticias, json, Encoding.UTF8);
        }
        catch
        {
            try { if (File.Exists(cacheNoticias)) json = File.ReadAllText(cacheNoticias, Encoding.UTF8); }
            catch { }
        }
        // With no network and no cached copy, Noticias is never called.
        if (json == null) return;
        Dictionary<string, object> nv;
        try { nv = (Dictionary<string, object>)js.DeserializeObject(json); }
        catch { return; }

        // bajar las imágenes del carrusel y novedades que falten en el caché
        foreach (string clave in new[] { "carrusel", "novedades" })
        {
            object o;
            if (!nv.TryGetValue(clave, out o) || !(o is object[])) continue;
            foreach (object it in (object[])o)
            {
                Dictionary<string, object> d = it as Dictionary<string, object>;
                if (d == null) continue;
                string img = Programa.Txt(d, "imagen"), md5 = Programa.Txt(d, "imagen_md5");
                // Image names must be plain file names. The cached file is keyed by imagen_md5
                // when present, so "banner.png" with md5 "abc" is stored as abc.png, and a changed
                // image is fetched again. Without an md5, an updated image under the same name is
                // never re-downloaded.
                if (img == "" || img.Contains("/") || img.Contains("\\") || img.Contains("..")) continue;
                if (md5.Contains("/") || md5.Contains("\\") || md5.Contains("..")) continue;
                string local = Path.Combine(Programa.Cache, (md5 != "" ? md5 : img) + Path.GetExtension(img));
                if (!File.Exists(local))
                {
                    try { File.WriteAllBytes(local, Bajar(UrlBase + "noticias/" + Uri.EscapeDataString(img), 15000)); }
                    catch { }
                }
                // "_local" is set only when a cached file exists; failed image downloads are
                // skipped silently.
                if (File.Exists(local)) d["_local"] = local;
            }
        }
        Noticias(nv);
    }

    void Trabajar()
    {
        JavaScriptSerializer js = new JavaScriptSerializer();
        // Raises the serializer's length limit so a large manifest can be parsed.
        js.MaxJsonLength = 64 * 1024 * 1024;
        try { Directory.CreateDirectory(Programa.Cache); } catch { }
        // Adds TLS 1.2 to the allowed protocols without removing any that are already enabled.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

        if (!Completa) TrabajarNoticias(js);

        string versionActual = Programa.LeerIni("version", "");

        Progreso(Completa ? "Revisando archivos..." : "Buscando actualizaciones...", -1);

        Dictionary<string, object> m;
        string json = null;
        bool sinRed = false;
        try
        {
            json = Encoding.UTF8.GetString(Bajar(UrlBase + "manifiesto.json", 10000));
            try { Directory.CreateDirectory(Programa.Cache); File.WriteAllText(ArchivoManifiesto, json, Encoding.UTF8); }
            catch { }
        }
        catch
        {
            sinRed = true;
            // Without network, a normal run ends at once with hayNet false. Repair mode instead
            // continues offline against the cached manifest.
            if (!Completa) { Fin(versionActual, false, false); return; }
            try { json = File.ReadAllText(ArchivoManifiesto, Encoding.UTF8); } catch { }
            if (json == null) { Fin(versionActual, false, false); return; }
        }
        // Unparsable JSON ends the run with Fin(version, false, false).
        try { m = (Dictionary<string, object>)js.DeserializeObject(json); }
        catch { Fin(versionActual, false, false); return; }

        try
        {
            CargarHuellas();
            // Each entry has "r" (path), "m" (MD5), "t" (size) and "f" ("1" means only check that
            // the file exists). A wrong shape throws into the final catch, which reports the
            // error.
            object[] archivos = (object[])m["archivos"];
            List<Dictionary<string, object>> pendientes = new List<Dictionary<string, object>>();
            long totalBytes = 0;
            int i = 0;
            foreach (object o in archivos)
            {
                i++;
                Dictionary<string, object> f = (Dictionary<string, object>)o;
                string ruta = Programa.Txt(f, "r");
                string completo = RutaSegura(ruta);
                if (completo == null) continue;
                // In repair mode, any entry whose file name matches the launcher's executable is
                // skipped, whatever its folder.
                if (Completa && string.Equals(Path.GetFileName(completo), Programa.ExeNombre, StringComparison.OrdinalIgnoreCase)) continue;
                // Reports progress every 25 entries to limit UI traffic.
                if (i % 25 == 0) Progreso("Revisando archivos...", (double)i / archivos.Length);
                bool soloSiFalta = Programa.Txt(f, "f") == "1";
                bool ok;
                // For "f"="1" entries only existence is checked, so local edits to those files are
                // kept.
                if (soloSiFalta) ok = File.Exists(completo);
                else ok = (Md5Local(ruta, completo) == Programa.Txt(f, "m"));
                if (!ok) { pendientes.Add(f); totalBytes += Convert.ToInt64(f["t"]); }
            }
            GuardarHuellas();

            // Offline repair can only verify files: anything pending becomes an error, otherwise
            // Fin reports success.
            if (sinRed)
            {
                if (pendientes.Count > 0)
                    throw new Exception("hay " + pendientes.Count + " archivo(s) del juego cambiados y no hay conexión para repararlos");
                Fin(versionActual, true, false); return;
            }

            bool cambiosRaiz = false;
            long hechoBytes = 0;
            foreach (Dictionary<string, object> f in pendientes)
            {
                string ruta = Programa.Txt(f, "r");
                string completo = RutaSegura(ruta);
                string md5In = Programa.Txt(f, "m");
                // True only for the launcher's executable in the root folder itself. It is
                // downloaded beside itself as ".nuevo" and never moved over the running file;
                // cambiosRaiz tells Fin's handler that such a file exists.
                bool esLanzadorNuevo = string.Equals(Path.GetFileName(completo), Programa.ExeNombre, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetDirectoryName(completo).TrimEnd('\\'), Programa.Dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

                Directory.CreateDirectory(Path.GetDirectoryName(completo));
                // Other files download to ".descarga" and replace the original only after the hash
                // check, so a failed download never damages an existing file.
                string destino = completo + (esLanzadorNuevo ? ".nuevo" : ".descarga");
                string md5 = BajarArchivo(UrlDe(UrlBase + "archivos/", ruta), destino,
                    Convert.ToInt64(f["t"]), hechoBytes, totalBytes, Path.GetFileName(ruta));
                // Progress advances by the manifest's declared size, not by the bytes actually
                // received.
                hechoBytes += Convert.ToInt64(f["t"]);

                // An empty "m" skips verification. A mismatch deletes the partial file and aborts
                // the whole run.
                if (md5In != "" && md5 != md5In)
                {
                    try { File.Delete(destino); } catch { }
                    throw new Exception("archivo dañado al bajar: " + ruta);
                }

                if (esLanzadorNuevo) { cambiosRaiz = true; continue; }

                try
                {
                    // Deletion fails while the file is locked, for example while the game is
                    // running. Files replaced earlier in the run stay in place, and their
                    // fingerprints are kept by the final catch.
                    if (File.Exists(completo)) File.Delete(completo);
                }
                catch
                {
                    try { File.Delete(destino); } catch { }
                    throw new Exception("no se pudo reemplazar " + ruta + " (¿el juego está abierto?)");
                }
                File.Move(destino, completo);
                FileInfo fi = new FileInfo(completo);
                // Recording the new file's fingerprint lets the next run skip hashing it.
                huellas[ruta] = new[] { fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), md5 };
            }
            GuardarHuellas();

            // The manifest's version is saved only after every pending file succeeded.
            versionActual = Programa.Txt(m, "version");
            Programa.GuardarIni("version", versionActual);
            Fin(versionActual, true, cambiosRaiz);
        }
        catch (Exception ex)
        {
            // Fingerprints are saved even on failure so verified work is not repeated; the error
            // text goes to Progreso and Fin reports hayNet false.
            GuardarHuellas();
            Progreso("Error: " + ex.Message, -1);
            Fin(versionActual, false, false);
        }
    }
}

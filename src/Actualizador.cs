/*
 * Keeps the local game folder in step with a manifest on the server, on a background thread, and
 * reports back only through the Progreso, Noticias and Fin callbacks. Empezar starts Trabajar,
 * which loads news unless in full-repair mode and then tries several base URLs for the manifest.
 * It compares each listed file's md5 with the local copy and downloads only the mismatched ones to
 * temporary files, checking the md5 while streaming. A fingerprint cache of size, write time and
 * md5 (huellas) is loaded before the scan and saved after it and after the downloads, so unchanged
 * files are not rehashed. The callbacks are invoked without null checks, from the worker thread,
 * so they must be set before Empezar.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Web.Script.Serialization;

class Actualizador
{
    public string UrlBase;                                       // carpeta en el servidor, con barra final
    public Action<string, double> Progreso;                      // (texto, 0..1 o <0)
    public Action<Dictionary<string, object>> Noticias;          // noticias cargadas, llega aparte
    public Action<string, bool, bool> Fin;                       // (versionActual, todoBien, huboRelanzable)
    /// <summary>
    /// In this mode news is skipped, cached fingerprints are ignored, the running executable's name
    /// is never queued, and the cached manifest is used when the server cannot be reached.
    /// </summary>
    public bool Completa;                                        // reparar TODO, verificando todos los md5

    // Huellas (md5 + tamaño + fecha) de los archivos ya comprobados, asi no se
    // vuelve a calcular el md5 cada vez que se abre el lanzador.
    private string ArchivoHuellas { get { return Path.Combine(Programa.Cache, "huellas.txt"); } }
    /// <summary>
    /// Keyed by the manifest-relative path; each value is {length, LastWriteTimeUtc ticks, md5} as
    /// strings. The scan, the downloads and the save all touch it, all on the worker thread.
    /// </summary>
    private Dictionary<string, string[]> huellas = new Dictionary<string, string[]>();
    private string ArchivoManifiesto { get { return Path.Combine(Programa.Cache, "manifiesto.json"); } }

    public void Empezar()
    {
        // A background thread does not keep the process alive once the windows close.
        new Thread(Trabajar) { IsBackground = true }.Start();
    }

    // ---------------- helpers ----------------

    static string UrlDe(string baseUrl, string ruta)
    {
        // Each segment is escaped on its own so slashes stay separators while spaces and other
        // characters are encoded; for example "data\My File.grf" becomes "data/My%20File.grf"
        // after the base.
        string[] partes = ruta.Replace('\\', '/').Split('/');
        for (int i = 0; i < partes.Length; i++) partes[i] = Uri.EscapeDataString(partes[i]);
        return baseUrl + string.Join("/", partes);
    }

    static byte[] Bajar(string url, int espera)
    {
        // Appending the current ticks makes every request URL distinct, so no cached response is
        // reused; "&" or "?" is chosen depending on whether the URL already has a query.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.Now.Ticks);
        req.Timeout = espera;
        req.ReadWriteTimeout = espera;
        req.UserAgent = "CalraNor-Launcher";
        // The whole body is buffered in memory; HTTP errors and timeouts surface as exceptions
        // that every caller catches.
        using (WebResponse resp = req.GetResponse())
        using (Stream s = resp.GetResponseStream())
        using (MemoryStream ms = new MemoryStream())
        {
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Streams the response to destino while feeding the same bytes into an MD5, so the caller can
    /// check the result without reading the file again. FileMode.Create truncates any leftover temp
    /// file.
    /// </summary>
    string BajarArchivo(string url, string destino, long total, long yaHecho, long totalTodo, string nombre)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 20000;
        req.ReadWriteTimeout = 30000;
        req.UserAgent = "CalraNor-Launcher";
        using (WebResponse resp = req.GetResponse())
        using (Stream s = resp.GetResponseStream())
        using (FileStream fs = new FileStream(destino, FileMode.Create, FileAccess.Write))
        using (MD5 md5 = MD5.Create())
        {
            byte[] buf = new byte[65536];
            int n;
            long leido = 0;
            DateTime ultimo = DateTime.MinValue;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                fs.Write(buf, 0, n);
                md5.TransformBlock(buf, 0, n, null, 0);
                leido += n;
                // Progress is reported at most about every 120 ms, not once per 64 KB block.
                if ((DateTime.Now - ultimo).TotalMilliseconds > 120)
                {
                    ultimo = DateTime.Now;
                    // Overall fraction: earlier files' bytes plus this file's bytes so far, over
                    // the total; for example 30 MB done, 5 MB read and 70 MB total gives 0.5.
                    Progreso("Actualizando  " + nombre, totalTodo > 0 ? (double)(yaHecho + leido) / totalTodo : 0);
                }
            }
            // A zero-length final block closes the hash so md5.Hash can be read.
            md5.TransformFinalBlock(buf, 0, 0);
            return Hex(md5.Hash);
        }
    }

    static string Hex(byte[] b)
    {
        StringBuilder sb = new StringBuilder();
        // Produces lowercase hex, and comparisons with manifest values are exact string equality,
        // so manifest md5s only match when written in lowercase.
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    // md5 del archivo local, usando la huella guardada si el archivo no cambio
    string Md5Local(string ruta, string completo)
    {
        FileInfo fi = new FileInfo(completo);
        if (!fi.Exists) return null;
        string[] h;
        // The cached md5 is reused only if both size and UTC write ticks still match; in Completa
        // every file is rehashed.
        if (!Completa && huellas.TryGetValue(ruta, out h))
            if (h[0] == fi.Length.ToString() && h[1] == fi.LastWriteTimeUtc.Ticks.ToString()) return h[2];
        using (MD5 md5 = MD5.Create())
        using (FileStream fs = new FileStream(completo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            string m = Hex(md5.ComputeHash(fs));
            // The cache entry is refreshed even in Completa, so a full repair leaves fresh
            // fingerprints for later normal runs.
            huellas[ruta] = new string[] { fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), m };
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
                    // Lines without exactly four tab-separated fields are skipped; any read error
                    // just leaves the cache partly or fully empty, so more files get hashed.
                    if (p.Length == 4) huellas[p[0]] = new string[] { p[1], p[2], p[3] };
                }
        }
        catch { }
    }

    void GuardarHuellas()
    {
        try
        {
            List<string> lista = new List<string>();
            foreach (KeyValuePair<string, string[]> kv in huellas)
                lista.Add(kv.Key + "\t" + string.Join("\t", kv.Value));
            // The whole file is rewritten; a failed write only costs rehashing on the next launch.
            File.WriteAllLines(ArchivoHuellas, lista.ToArray(), Encoding.UTF8);
        }
        catch { }
    }

    // Solo rutas contenidas dentro de la carpeta del juego (sin .. ni letras de unidad)
    static string RutaSegura(string ruta)
    {
        // Rejects empty paths, "..", drive colons and rooted paths before combining with the game
        // folder.
        if (string.IsNullOrEmpty(ruta) || ruta.Contains("..") || ruta.Contains(":") || ruta.StartsWith("/") || ruta.StartsWith("\\")) return null;
        string completa = Path.GetFullPath(Path.Combine(Programa.Dir, ruta.Replace('/', '\\')));
        // The resolved path must still start with the game folder's full path, compared
        // case-insensitively; callers skip entries for which null is returned.
        if (!completa.StartsWith(Path.GetFullPath(Programa.Dir), StringComparison.OrdinalIgnoreCase)) return null;
        return completa;
    }

    // ---------------- noticias ----------------

    void TrabajarNoticias(JavaScriptSerializer js)
    {
        string rutaLocal = Path.Combine(Programa.Cache, "noticias.json");
        string texto = null;
        try
        {
            // A fresh download overwrites the local copy; if it fails, the last saved copy is used
            // so news still shows offline.
            texto = Encoding.UTF8.GetString(Bajar(UrlBase + "noticias/noticias.json", 8000));
            File.WriteAllText(rutaLocal, texto, Encoding.UTF8);
        }
        catch
        {
            try { if (File.Exists(rutaLocal)) texto = File.ReadAllText(rutaLocal, Encoding.UTF8); } catch { }
        }
        // With neither a download nor a cached copy, Noticias is never called.
        if (texto == null) return;
        Dictionary<string, object> datos;
        try { datos = (Dictionary<string, object>)js.DeserializeObject(texto); }
        catch { return; }

        // Only the "carrusel" and "novedades" arrays are processed; other keys are passed through
        // untouched.
        foreach (string clave in new string[] { "carrusel", "novedades" })
        {
            object lista;
            if (!datos.TryGetValue(clave, out lista) || !(lista is object[])) continue;
            foreach (object o in (object[])lista)
            {
                Dictionary<string, object> n = o as Dictionary<string, object>;
                if (n == null) continue;
                string img = Programa.Txt(n, "imagen");
                string imgMd5 = Programa.Txt(n, "imagen_md5");
                // The image name and its md5 must be bare file names, since they become both a
                // cache file name and a URL segment.
                if (img == "" || img.Contains("/") || img.Contains("\\") || img.Contains("..")) continue;
                if (imgMd5.Contains("/") || imgMd5.Contains("\\") || imgMd5.Contains("..")) continue;
                // cachear la imagen por su md5 (asi, si cambia la noticia, tambien cambia el nombre)
                string cache = Path.Combine(Programa.Cache, (imgMd5 != "" ? imgMd5 : img) + Path.GetExtension(img));
                if (!File.Exists(cache))
                {
                    try { File.WriteAllBytes(cache, Bajar(UrlBase + "noticias/" + Uri.EscapeDataString(img), 15000)); }
                    catch { }
                }
                // "_local" is added only when the image is on disk; a failed download leaves the
                // entry without it.
                if (File.Exists(cache)) n["_local"] = cache;
            }
        }
        // Runs before the manifest check, so news can appear while files are still being examined.
        Noticias(datos);
    }

    // ---------------- el trabajo pesado ----------------

    void Trabajar()
    {
        JavaScriptSerializer js = new JavaScriptSerializer();
        // Raised to 64 MB so a large manifest can still be deserialized.
        js.MaxJsonLength = 64 * 1024 * 1024;
        try { Directory.CreateDirectory(Programa.Cache); } catch { }
        // Adds TLS 1.2 to the allowed protocols; failure is ignored.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

        // 1) noticias (antes que todo, para que el lanzador arranque rapido)
        if (!Completa) TrabajarNoticias(js);

        // 2) buscar el manifiesto en linea
        string version = Programa.LeerIni("version", "");
        Progreso(Completa ? "Revisando archivos..." : "Buscando actualizaciones...", -1);
        string json = null;
        bool sinConexion = false;
        List<string> bases = new List<string>();
        // Order tried: the base that worked last time, then UrlBase twice as a retry, then the
        // plain HTTP address only when UrlBase is the default one.
        if (Programa.BaseQueFunciono != null) bases.Add(Programa.BaseQueFunciono);
        bases.Add(UrlBase);
        bases.Add(UrlBase);
        if (UrlBase == Programa.URL_BASE) bases.Add(Programa.URL_DIRECTA);
        foreach (string b in bases)
        {
            try
            {
                json = Encoding.UTF8.GetString(Bajar(b + "manifiesto.json", 30000));
                // Pinning UrlBase means the file downloads later use the same base that served the
                // manifest; the static field remembers it for later runs in this process.
                UrlBase = b;
                Programa.BaseQueFunciono = b;
                break;
            }
            catch { json = null; }
        }
        try
        {
            if (json == null) throw new Exception("sin manifiesto");
            // The copy on disk lets a later full repair work offline.
            try { Directory.CreateDirectory(Programa.Cache); File.WriteAllText(ArchivoManifiesto, json, Encoding.UTF8); } catch { }
        }
        catch
        {
            sinConexion = true;
            if (!Completa) { Fin(version, false, false); return; } // sin conexion: se juega igual
            try { json = File.ReadAllText(ArchivoManifiesto, Encoding.UTF8); } catch { }
            if (json == null) { Fin(version, false, false); return; }
        }

        Dictionary<string, object> manifiesto;
        try { manifiesto = (Dictionary<string, object>)js.DeserializeObject(json); }
        catch { Fin(version, false, false); return; }

        // 3) ver que archivos faltan o cambiaron
        try
        {
            CargarHuellas();
            // Expects an "archivos" array of objects with "r" path, "m" md5, "t" size and optional
            // "f"; any other shape throws into the catch below.
            object[] lista = (object[])manifiesto["archivos"];
            List<Dictionary<string, object>> falta = new List<Dictionary<string, object>>();
            long totalTodo = 0;
            int visto = 0;
            foreach (object o in lista)
            {
                visto++;
                Dictionary<string, object> a = (Dictionary<string, object>)o;
                string ruta = Programa.Txt(a, "r");
                string completo = RutaSegura(ruta);
                if (completo == null) continue;
                // Matches the launcher's own file name anywhere in the tree, not only in the top
                // folder.
                if (Completa && string.Equals(Path.GetFileName(completo), Programa.ExeNombre, StringComparison.OrdinalIgnoreCase)) continue; // no se toca a si mismo
                if (visto % 25 == 0) Progreso("Revisando archivos...", (double)visto / lista.Length);

                // Entries with f=1 are never hashed; they are queued only when the file is
                // missing.
                bool soloSiFalta = Programa.Txt(a, "f") == "1";
                if (soloSiFalta)
                {
                    // solo se baja si no existe
                    if (!File.Exists(completo)) { falta.Add(a); totalTodo += Convert.ToInt64(a["t"]); }
                    continue;
                }
                string local = Md5Local(ruta, completo);
                // A missing file gives null, which never equals the manifest's string, so it is
                // queued.
                if (local != Programa.Txt(a, "m"))
                {
                    falta.Add(a);
                    totalTodo += Convert.ToInt64(a["t"]);
                }
            }
            // Saved before downloading so the hashing work survives a failed download.
            GuardarHuellas();

            // Only reachable in Completa, since normal mode returned earlier; nothing can be
            // downloaded, so any mismatch is an error.
            if (sinConexion)
            {
                if (falta.Count > 0)
                    throw new Exception("hay " + falta.Count + " archivo(s) del juego cambiados y no hay conexión para repararlos");
                Fin(version, true, false);
                return;
            }

            // 4) bajar solo lo que falta, verificando md5 mientras se baja
            bool huboRelanzable = false;
            long yaHecho = 0;
            foreach (Dictionary<string, object> a in falta)
            {
                string ruta = Programa.Txt(a, "r");
                // Non-null here, because every queued entry already passed this same check during
                // the scan.
                string completo = RutaSegura(ruta);
                string md5 = Programa.Txt(a, "m");
                // Counts as the new launcher only if the name matches and it sits directly in the
                // game folder.
                bool esLanzadorNuevo = string.Equals(Path.GetFileName(completo), Programa.ExeNombre, StringComparison.OrdinalIgnoreCase)
                                   && string.Equals(Path.GetDirectoryName(completo).TrimEnd('\\', '/'), Programa.Dir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
                Directory.CreateDirectory(Path.GetDirectoryName(completo));
                // The launcher is left as a ".nuevo" file beside itself; other files go to
                // ".descarga" and are moved into place.
                string archivoTmp = completo + (esLanzadorNuevo ? ".nuevo" : ".descarga");
                // The "?m=" query changes the URL whenever the content changes; entries with an
                // empty md5 are downloaded but not verified.
                string md5Bajado = BajarArchivo(UrlDe(UrlBase + "archivos/", ruta) + (md5 != "" ? "?m=" + md5 : ""),
                    archivoTmp, Convert.ToInt64(a["t"]), yaHecho, totalTodo, Path.GetFileName(ruta));
                // Progress advances by the manifest size, not by the bytes actually received.
                yaHecho += Convert.ToInt64(a["t"]);
                if (md5 != "" && md5Bajado != md5)
                {
                    // The first bad file aborts the whole update; files already replaced stay
                    // replaced, and the version is not saved, so the next run checks again.
                    try { File.Delete(archivoTmp); } catch { }
                    throw new Exception("archivo dañado al bajar: " + ruta);
                }
                if (esLanzadorNuevo)
                {
                    // no se puede borrarse a si mismo: se cambia al proximo inicio
                    huboRelanzable = true;
                }
                else
                {
                    // The old file is deleted first because File.Move fails when the destination
                    // exists; if deletion fails, the temp file is removed and the update aborts.
                    try { if (File.Exists(completo)) File.Delete(completo); }
                    catch
                    {
                        try { File.Delete(archivoTmp); } catch { }
                        throw new Exception("no se pudo reemplazar " + ruta + " (¿el juego está abierto?)");
                    }
                    File.Move(archivoTmp, completo);
                    FileInfo fi = new FileInfo(completo);
                    // Fingerprinting the new file means the next launch skips hashing it.
                    huellas[ruta] = new string[] { fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), md5Bajado };
                }
            }
            GuardarHuellas();
            version = Programa.Txt(manifiesto, "version");
            // The new version is stored only after every download succeeded.
            Programa.GuardarIni("version", version);
            Fin(version, true, huboRelanzable);
        }
        catch (Exception ex)
        {
            // Fingerprints are saved even on failure; the error text goes out through Progreso
            // with an indeterminate value.
            GuardarHuellas();
            Progreso("Error: " + ex.Message, -1);
            Fin(version, false, false);
        }
    }
}

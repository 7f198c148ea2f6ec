/*
 * Shared helpers for the tests. Each test points Programa.Dir at a fresh temporary folder and then
 * uses these helpers to hash and encode data, pump window messages while waiting, raise protected
 * Control handlers through reflection, create executable shell scripts, and run an Actualizador
 * until its Fin arrives. Servidor is a loopback HTTP server that serves fixed bytes per path and
 * records every request, so tests can check exactly what was downloaded.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

// Programa.Dir y otros estaticos son de todos: las pruebas van de a una
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Comun
{
    // Programa.Dir en una carpeta nueva, con barra final como AppDomain.BaseDirectory
    public static string CarpetaNueva()
    {
        // The trailing separator matters because the tests build paths as dir + name.
        string d = Path.Combine(Path.GetTempPath(), "lanzador_" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(d);
        Programa.Dir = d;
        Programa.ExeNombre = "Lanzador.exe";
        // Clearing BaseQueFunciono keeps a value left by an earlier test from carrying over.
        Programa.BaseQueFunciono = null;
        return d;
    }

    public static string Md5(byte[] b)
    {
        // Produces lowercase hex without dashes, the same form as the manifests' m field.
        using (MD5 m = MD5.Create()) return BitConverter.ToString(m.ComputeHash(b)).Replace("-", "").ToLower();
    }

    public static byte[] Bytes(string s) { return Encoding.UTF8.GetBytes(s); }

    // espera procesando los mensajes de las ventanas
    public static bool Esperar(Func<bool> listo, int ms)
    {
        DateTime fin = DateTime.Now.AddMilliseconds(ms);
        while (!listo())
        {
            if (DateTime.Now > fin) return false;
            // DoEvents lets BeginInvoke callbacks and timers run on this thread. A plain sleep
            // would leave them queued, and the condition would never become true.
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    public static void Clic(Control c)
    {
        // OnClick is protected, so reflection is used to raise Click the way a real click would.
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
    }

    public static BotonMF Boton(Control padre, string titulo)
    {
        foreach (Control c in padre.Controls)
            if (c is BotonMF && ((BotonMF)c).Titulo == titulo) return (BotonMF)c;
        return null;
    }

    // un ejecutable de mentira: script de shell con permiso de ejecucion
    public static void Script(string ruta, string cuerpo)
    {
        File.WriteAllText(ruta, "#!/bin/sh\n" + cuerpo + "\n");
        // Waiting for chmod guarantees the script is executable before a test starts it.
        Process.Start("chmod", "+x \"" + ruta + "\"").WaitForExit();
    }

    public class Resultado { public string Version, Texto; public bool Ok, Raiz; public Dictionary<string, object> Noticias; }

    // corre el Actualizador en su hilo y espera su Fin
    public static Resultado Correr(Actualizador a)
    {
        Resultado r = new Resultado();
        ManualResetEvent fin = new ManualResetEvent(false);
        // Only the last progress text is kept, which is where error messages end up.
        a.Progreso = delegate(string t, double p) { r.Texto = t; };
        a.Noticias = delegate(Dictionary<string, object> n) { r.Noticias = n; };
        a.Fin = delegate(string v, bool ok, bool raiz) { r.Version = v; r.Ok = ok; r.Raiz = raiz; fin.Set(); };
        a.Empezar();
        // Fin sets the event. The 60 s limit fails the test instead of hanging if Fin never comes.
        Assert.True(fin.WaitOne(60000));
        return r;
    }
}

// servidor HTTP de las pruebas: da los bytes de cada ruta bajo /juego/ y anota lo que se pide
class Servidor : IDisposable
{
    public Dictionary<string, byte[]> Archivos = new Dictionary<string, byte[]>();
    public List<string> Pedidos = new List<string>();
    public string Url;
    HttpListener oyente = new HttpListener();

    public Servidor()
    {
        // Binding port 0 on loopback lets the system choose a free port. The listener is stopped
        // so HttpListener can take that port.
        TcpListener t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port + "/juego/";
        t.Stop();
        oyente.Prefixes.Add(Url);
        oyente.Start();
        new Thread(Atender) { IsBackground = true }.Start();
    }

    void Atender()
    {
        while (true)
        {
            HttpListenerContext c;
            // GetContext throws once Dispose closes the listener, and that ends this thread.
            try { c = oyente.GetContext(); } catch { return; }
            // The path after /juego/ is unescaped so it matches the keys in Archivos, such as
            // "archivos/data/falta.dat".
            string ruta = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.Substring("/juego/".Length));
            lock (Pedidos) Pedidos.Add(ruta);
            byte[] b;
            if (Archivos.TryGetValue(ruta, out b)) c.Response.OutputStream.Write(b, 0, b.Length);
            else c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }

    public void Dispose() { oyente.Close(); }
}

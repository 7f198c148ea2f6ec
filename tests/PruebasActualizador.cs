/*
 * Tests the Actualizador against the local Servidor. Each manifest is serialized JSON with a
 * version and a list of files giving path r, size t, md5 m and an optional f flag. Each test
 * checks which files were requested, what ended up on disk, and what Fin and the last progress
 * text reported. The cases cover a normal update, a corrupted download, the launcher updating
 * itself, a repair with no connection, and news images cached by md5.
 */
using System.IO;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Xunit;

public class PruebasActualizador
{
    static byte[] Manifiesto(string version, params object[] archivos)
    {
        return Comun.Bytes(new JavaScriptSerializer().Serialize(new { version = version, archivos = archivos }));
    }

    static object Archivo(string ruta, byte[] datos, bool conservar)
    {
        // f = "1" marks a file the test expects to be fetched only when it is absent, and never
        // overwritten.
        if (conservar) return new { r = ruta, t = datos.Length, m = Comun.Md5(datos), f = "1" };
        return new { r = ruta, t = datos.Length, m = Comun.Md5(datos) };
    }

    [Fact]
    public void Baja_solo_lo_que_cambio_y_guarda_la_version()
    {
        string dir = Comun.CarpetaNueva();
        byte[] igual = Comun.Bytes("igual"), nuevo = Comun.Bytes("contenido nuevo"), ini = Comun.Bytes("[ddraw]\nwidth=800");
        File.WriteAllBytes(dir + "igual.dat", igual);
        File.WriteAllText(dir + "cambiado.dat", "viejo");
        File.WriteAllText(dir + "usuario.ini", "del usuario");
        using (Servidor s = new Servidor())
        {
            s.Archivos["manifiesto.json"] = Manifiesto("2.0",
                Archivo("igual.dat", igual, false), Archivo("cambiado.dat", nuevo, false),
                Archivo("data/falta.dat", nuevo, false), Archivo("usuario.ini", ini, true),
                Archivo("nuevo.ini", ini, true), Archivo("../fuera.dat", nuevo, false));
            // Every listed file is served, so anything not requested was skipped by the
            // Actualizador rather than unavailable.
            foreach (string r in new[] { "igual.dat", "cambiado.dat", "data/falta.dat", "usuario.ini", "nuevo.ini", "../fuera.dat" })
                s.Archivos["archivos/" + r] = r.EndsWith(".ini") ? ini : r == "igual.dat" ? igual : nuevo;

            Comun.Resultado res = Comun.Correr(new Actualizador { UrlBase = s.Url });

            // Expected downloads are the changed file, the one missing in a subfolder and the
            // absent ini. The matching file, the existing user ini and the ../ path are never
            // requested.
            Assert.Equal(new[] { "archivos/cambiado.dat", "archivos/data/falta.dat", "archivos/nuevo.ini" },
                s.Pedidos.FindAll(p => p.StartsWith("archivos/")).ToArray());
            Assert.Equal("2.0", res.Version);
            Assert.True(res.Ok);
            Assert.False(res.Raiz);
        }
        Assert.Equal("contenido nuevo", File.ReadAllText(dir + "cambiado.dat"));
        Assert.Equal("contenido nuevo", File.ReadAllText(Path.Combine(dir, "data", "falta.dat")));
        Assert.Equal("del usuario", File.ReadAllText(dir + "usuario.ini"));
        // ../fuera.dat must not appear outside the game folder.
        Assert.False(File.Exists(Path.Combine(dir, "..", "fuera.dat")));
        // The version is stored in the ini only after a successful update.
        Assert.Equal("2.0", Programa.LeerIni("version", ""));
    }

    [Fact]
    public void Archivo_danado_al_bajar_termina_en_error()
    {
        string dir = Comun.CarpetaNueva();
        using (Servidor s = new Servidor())
        {
            s.Archivos["manifiesto.json"] = Manifiesto("2.0", Archivo("mapa.dat", Comun.Bytes("bueno"), false));
            s.Archivos["archivos/mapa.dat"] = Comun.Bytes("malo");

            Comun.Resultado res = Comun.Correr(new Actualizador { UrlBase = s.Url });

            // The served bytes do not match the manifest md5, so nothing is written and the
            // version stays empty.
            Assert.Equal("Error: archivo dañado al bajar: mapa.dat", res.Texto);
            Assert.False(res.Ok);
            Assert.False(res.Raiz);
        }
        Assert.False(File.Exists(dir + "mapa.dat"));
        Assert.Equal("", Programa.LeerIni("version", ""));
    }

    [Fact]
    public void El_lanzador_mismo_llega_como_nuevo()
    {
        string dir = Comun.CarpetaNueva();
        File.WriteAllText(dir + "Lanzador.exe", "el que corre");
        using (Servidor s = new Servidor())
        {
            s.Archivos["manifiesto.json"] = Manifiesto("2.0", Archivo("Lanzador.exe", Comun.Bytes("otro"), false));
            s.Archivos["archivos/Lanzador.exe"] = Comun.Bytes("otro");

            Comun.Resultado res = Comun.Correr(new Actualizador { UrlBase = s.Url });

            Assert.True(res.Ok);
            Assert.True(res.Raiz);
        }
        // The running launcher is left in place and the new one is written beside it as .nuevo.
        // Fin reports Raiz so Principal can swap them.
        Assert.Equal("el que corre", File.ReadAllText(dir + "Lanzador.exe"));
        Assert.Equal("otro", File.ReadAllText(dir + "Lanzador.exe.nuevo"));
    }

    [Fact]
    public void Reparar_sin_conexion_usa_el_manifiesto_guardado()
    {
        string dir = Comun.CarpetaNueva();
        Directory.CreateDirectory(Programa.Cache);
        File.WriteAllBytes(Path.Combine(Programa.Cache, "manifiesto.json"), Manifiesto("2.0", Archivo("mapa.dat", Comun.Bytes("bueno"), false)));
        File.WriteAllText(dir + "mapa.dat", "cambiado");

        // Nothing is expected to answer on port 1, so the run is offline. With Completa set, the
        // cached manifest is still used to detect the changed mapa.dat.
        Comun.Resultado res = Comun.Correr(new Actualizador { UrlBase = "http://127.0.0.1:1/juego/", Completa = true });

        Assert.False(res.Ok);
        Assert.Equal("Error: hay 1 archivo(s) del juego cambiados y no hay conexión para repararlos", res.Texto);
    }

    [Fact]
    public void Noticias_con_imagenes_guardadas_por_md5_tambien_sin_conexion()
    {
        Comun.CarpetaNueva();
        byte[] png = Comun.Bytes("imagen");
        string md5 = Comun.Md5(png);
        string esperado = Path.Combine(Programa.Cache, md5 + ".png");
        using (Servidor s = new Servidor())
        {
            s.Archivos["noticias/noticias.json"] = Comun.Bytes(new JavaScriptSerializer().Serialize(new {
                carrusel = new[] { new { imagen = "a.png", imagen_md5 = md5, url = "u" } },
                novedades = new[] { new { imagen = "../b.png", imagen_md5 = "", url = "v" },
                    new { imagen = "a.png", imagen_md5 = "../a", url = "w" } } }));
            s.Archivos["noticias/a.png"] = png;

            Comun.Resultado res = Comun.Correr(new Actualizador { UrlBase = s.Url });

            // The carousel image is stored in the cache under its md5, not under its own name in
            // the game folder.
            Assert.Equal(esperado, Programa.Txt(Primera(res.Noticias, "carrusel"), "_local"));
            Assert.Equal("", Programa.Txt(Primera(res.Noticias, "novedades"), "_local"));
            Assert.False(File.Exists(Path.Combine(Programa.Dir, "a.png")));
        }
        Assert.Equal(png, File.ReadAllBytes(esperado));

        // sin servidor: las noticias guardadas, con su imagen
        Comun.Resultado otra = Comun.Correr(new Actualizador { UrlBase = "http://127.0.0.1:1/juego/" });
        // The offline run returns the cached news with the stored image path, even though Ok is
        // false.
        Assert.Equal(esperado, Programa.Txt(Primera(otra.Noticias, "carrusel"), "_local"));
        Assert.False(otra.Ok);
    }

    static Dictionary<string, object> Primera(Dictionary<string, object> d, string clave)
    {
        // Assumes the key holds an object array whose first element is a dictionary, as the
        // deserialized news do.
        return (Dictionary<string, object>)((object[])d[clave])[0];
    }
}

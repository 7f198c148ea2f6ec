/*
 * Builds the launcher's main window and drives one cycle through it. When the window is first
 * shown, it starts an Actualizador whose progress, news and finish callbacks are marshalled onto
 * the UI thread with BeginInvoke. FinRevision then either swaps in a newly downloaded launcher and
 * restarts, or enables the Jugar button and the Reparar link. Jugar starts the game through
 * Programa and hands the process to a Vigilante, whose warning and exit callbacks can bring the
 * window back or close it. The news data fills a timed image carousel and a scrolling list of
 * clickable rows.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Ventana principal: actualiza, muestra las noticias y lanza el juego.</summary>
class Principal : Form
{
    /// <summary>
    /// FinRevision clears this before calling Jugar, so a repair started later from Reparar does
    /// not launch the game again.
    /// </summary>
    bool jugarAlTerminar;             // "elegir": se juega solo al terminar la primera revision
    /// <summary>
    /// Mode key read from and saved to the ini under "modo". It is passed to Programa.Jugar and
    /// shown as the button's detail text.
    /// </summary>
    string modo;
    BotonMF jugar;
    LinkLabel reparar;
    Label estado, aviso;
    ProgressBar barra;
    PictureBox foto;
    Panel novedades;
    Timer pasar;
    /// <summary>
    /// Holds only news entries with a non-empty "_local" image path. actual indexes into it and is
    /// meaningful only while the list is non-empty.
    /// </summary>
    List<Dictionary<string, object>> carrusel = new List<Dictionary<string, object>>();
    int actual;
    Vigilante vigilante = new Vigilante();

    public Principal(bool jugarAlTerminar)
    {
        this.jugarAlTerminar = jugarAlTerminar;
        modo = Programa.LeerIni("modo", "normal");
        this.Text = "MiniFighter LAS";
        // Any failure to load the embedded icon leaves the default icon in place.
        try { Icon = new Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("MF.ico")); } catch { }
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(760, 480);
        BackgroundImage = Programa.Recurso("fondo.png");
        BackgroundImageLayout = ImageLayout.Stretch;
        DoubleBuffered = true;

        aviso = new Label();
        aviso.Visible = false;
        aviso.Dock = DockStyle.Top; aviso.Height = 48;
        aviso.TextAlign = ContentAlignment.MiddleCenter;
        aviso.BackColor = Color.FromArgb(150, 30, 30); aviso.ForeColor = Color.White;
        aviso.Font = new Font("Tahoma", 9f, FontStyle.Bold);
        Controls.Add(aviso);

        // carrusel: una imagen por vez, cambia cada 5 s
        foto = new PictureBox();
        foto.Location = new Point(20, 20); foto.Size = new Size(440, 250);
        foto.SizeMode = PictureBoxSizeMode.Zoom; foto.BackColor = Color.Transparent;
        foto.Cursor = Cursors.Hand;
        // The Count check keeps a click that comes before the news arrive from indexing an empty
        // list.
        foto.Click += delegate { if (carrusel.Count > 0) Programa.Abrir(Programa.Txt(carrusel[actual], "url")); };
        Controls.Add(foto);
        pasar = new Timer();
        pasar.Interval = 5000;
        // Wraps around with modulo: with 3 images, actual 2 goes to (2+1)%3 = 0. MostrarNoticias
        // starts this timer only when it finds at least one image.
        pasar.Tick += delegate { if (carrusel.Count > 0) MostrarFoto((actual + 1) % carrusel.Count); };

        novedades = new Panel();
        novedades.Location = new Point(480, 20); novedades.Size = new Size(260, 440);
        novedades.AutoScroll = true; novedades.BackColor = Color.Transparent;
        Controls.Add(novedades);

        estado = new Label();
        estado.Location = new Point(20, 290); estado.Size = new Size(440, 36);
        estado.BackColor = Color.Transparent; estado.ForeColor = Color.FromArgb(215, 235, 255);
        estado.Font = new Font("Tahoma", 8.5f);
        Controls.Add(estado);

        barra = new ProgressBar();
        barra.Location = new Point(20, 330); barra.Size = new Size(440, 14);
        Controls.Add(barra);

        jugar = new BotonMF("Jugar", Programa.NombreModo(modo));
        jugar.Location = new Point(20, 380);
        // Stays disabled until FinRevision, so the game cannot start while an update is running.
        jugar.Enabled = false;
        jugar.Click += delegate { Jugar(); };
        Controls.Add(jugar);

        LinkLabel cambiar = Enlace("Cambiar", new Point(340, 385));
        cambiar.LinkClicked += delegate { CambiarModo(); };
        reparar = Enlace("Reparar", new Point(340, 410));
        reparar.Enabled = false;
        reparar.LinkClicked += delegate { Revisar(true); };

        // Vigilante callbacks go through BeginInvoke because WinForms controls may only be touched
        // on the thread that created them.
        vigilante.Aviso = delegate(string msg) { BeginInvoke(new Action<string>(MostrarAviso), msg); };
        vigilante.Cerrado = delegate(string msg) {
            BeginInvoke(new Action(delegate { MessageBox.Show(this, msg, "MiniFighter LAS", MessageBoxButtons.OK, MessageBoxIcon.Warning); }));
        };
        // si el usuario ya habia cerrado la ventana, el lanzador termina con el ultimo juego
        vigilante.Terminado = delegate { BeginInvoke(new Action(delegate { if (!Visible) Close(); })); };

        // con juegos abiertos, cerrar solo oculta: la vigilancia sigue
        FormClosing += delegate(object s, FormClosingEventArgs e) {
            // Cancelling keeps the form and its Vigilante alive while hidden. The Close from
            // Terminado on the hidden form is what finally ends the launcher.
            if (vigilante.HayJuegos) { e.Cancel = true; Hide(); }
        };
        // The check starts on Shown, not in the constructor, so a form whose handle is created
        // without being shown never checks. PruebasPrincipal relies on this.
        Shown += delegate { Revisar(false); };
    }

    /// <summary>
    /// Creates a transparent link at a fixed point and adds it to the form itself, so callers only
    /// need to wire the click.
    /// </summary>
    LinkLabel Enlace(string texto, Point donde)
    {
        LinkLabel l = new LinkLabel();
        l.Text = texto; l.AutoSize = true; l.Location = donde;
        l.BackColor = Color.Transparent;
        l.LinkColor = Color.FromArgb(170, 190, 220); l.ActiveLinkColor = Color.FromArgb(255, 220, 90);
        l.Font = new Font("Tahoma", 8.5f);
        Controls.Add(l);
        return l;
    }

    // ---------------- actualizacion ----------------

    // Completa = reparar: revisa el md5 de todo y no trae noticias
    void Revisar(bool completa)
    {
        // Both controls stay disabled for the whole check and only FinRevision turns them back on.
        // This also prevents a second repair from starting while one is running.
        jugar.Enabled = false; reparar.Enabled = false;
        Actualizador a = new Actualizador();
        a.UrlBase = Programa.URL_BASE;
        a.Completa = completa;
        a.Progreso = delegate(string texto, double p) { BeginInvoke(new Action<string, double>(MostrarProgreso), texto, p); };
        a.Noticias = delegate(Dictionary<string, object> d) { BeginInvoke(new Action<Dictionary<string, object>>(MostrarNoticias), d); };
        a.Fin = delegate(string v, bool ok, bool raiz) { BeginInvoke(new Action<string, bool, bool>(FinRevision), v, ok, raiz); };
        a.Empezar();
    }

    void MostrarProgreso(string texto, double p)
    {
        estado.Text = texto;
        // A negative fraction means the progress is unknown and is shown as a marquee. Otherwise
        // the value is capped at 1 and scaled, so 0.456 becomes 45 after truncation.
        if (p < 0) { barra.Style = ProgressBarStyle.Marquee; return; }
        barra.Style = ProgressBarStyle.Blocks;
        barra.Value = (int)(Math.Min(1, p) * 100);
    }

    /// <summary>
    /// When ok is false and estado already holds an "Error..." text from progress, that specific
    /// message is kept. Otherwise the window reports being offline and still allows play.
    /// </summary>
    public void FinRevision(string versionActual, bool ok, bool cambiosRaiz)
    {
        barra.Style = ProgressBarStyle.Blocks;
        barra.Value = ok ? 100 : 0;
        // An empty version prints just the sentence; "2.0" gives "... (versión 2.0).".
        if (ok) estado.Text = "El juego está al día" + (versionActual != "" ? " (versión " + versionActual + ")." : ".");
        else if (!estado.Text.StartsWith("Error")) estado.Text = "Sin conexión con el servidor: puedes jugar igual.";
        // When the launcher itself changed, a successful Relanzar has already closed the window,
        // so this returns before the buttons are enabled. If Relanzar fails, its error stays in
        // estado and play continues with the current launcher.
        if (cambiosRaiz && Relanzar()) return;
        // The version reaches Vigilante after every check, whether or not it succeeded.
        vigilante.Version = versionActual;
        jugar.Enabled = true; reparar.Enabled = true;
        if (jugarAlTerminar) { jugarAlTerminar = false; Jugar(); }
    }

    // El lanzador nuevo llego como .nuevo (no puede sobrescribirse mientras corre):
    // el actual pasa a .viejo, que Main borra en el proximo inicio.
    bool Relanzar()
    {
        string exe = Path.Combine(Programa.Dir, Programa.ExeNombre);
        try
        {
            // A leftover .viejo is deleted first because File.Move throws when the destination
            // already exists.
            if (File.Exists(exe + ".viejo")) File.Delete(exe + ".viejo");
            File.Move(exe, exe + ".viejo");
            File.Move(exe + ".nuevo", exe);
            // The new launcher starts before this form closes. Returning true tells FinRevision to
            // stop there.
            Process.Start(exe);
            Close();
            return true;
        }
        catch (Exception e)
        {
            estado.Text = "Error: no se pudo actualizar el lanzador: " + e.Message;
            return false;
        }
    }

    // ---------------- juego ----------------

    void Jugar()
    {
        Process p = Programa.Jugar(modo);
        // A null process means nothing was started, so the window stays as it is and no watching
        // begins.
        if (p == null) return;
        vigilante.Agregar(p);
        WindowState = FormWindowState.Minimized;
    }

    void CambiarModo()
    {
        // Elegido stays null when the dialog closes without a choice, which leaves the mode and
        // the ini untouched.
        using (VentanaPantalla v = new VentanaPantalla(modo))
        {
            v.ShowDialog(this);
            if (v.Elegido == null) return;
            modo = v.Elegido;
            Programa.GuardarIni("modo", modo);
            jugar.Detalle = Programa.NombreModo(modo);
            // Invalidate repaints the button so the new Detalle shows at once.
            jugar.Invalidate();
        }
    }

    void MostrarAviso(string msg)
    {
        aviso.Text = msg;
        // An empty message only hides the banner. Any other text shows, restores and activates the
        // form, even when closing had hidden it.
        aviso.Visible = msg != "";
        if (msg == "") return;
        aviso.BringToFront();
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    // ---------------- noticias ----------------

    static Image Imagen(string ruta)
    {
        // Returns null for an empty path or any load failure, so callers simply skip the picture.
        try { return ruta != "" ? Image.FromFile(ruta) : null; } catch { return null; }
    }

    /// <summary>
    /// Reads datos[clave] only when it is an object array, keeps its dictionary elements and drops
    /// anything else. A missing or wrongly typed key yields an empty list, so malformed news show
    /// nothing instead of throwing.
    /// </summary>
    static List<Dictionary<string, object>> Lista(Dictionary<string, object> datos, string clave)
    {
        List<Dictionary<string, object>> l = new List<Dictionary<string, object>>();
        object o;
        if (datos.TryGetValue(clave, out o) && o is object[])
            foreach (object x in (object[])o)
                if (x is Dictionary<string, object>) l.Add((Dictionary<string, object>)x);
        return l;
    }

    void MostrarFoto(int i)
    {
        actual = i;
        // A missing or unreadable file sets Image to null, leaving a blank slot for that turn.
        foto.Image = Imagen(Programa.Txt(carrusel[i], "_local"));
    }

    void MostrarNoticias(Dictionary<string, object> datos)
    {
        carrusel.Clear();
        // Entries without a downloaded image are dropped, so every carousel index points at
        // something that can be loaded.
        foreach (Dictionary<string, object> n in Lista(datos, "carrusel"))
            if (Programa.Txt(n, "_local") != "") carrusel.Add(n);
        if (carrusel.Count > 0) { MostrarFoto(0); pasar.Start(); }

        novedades.Controls.Clear();
        // Rows are stacked by hand: each one is 58 high with a 4 pixel gap, so the third row
        // starts at y = 124.
        int y = 0;
        foreach (Dictionary<string, object> n in Lista(datos, "novedades"))
        {
            string url = Programa.Txt(n, "url");
            Panel fila = new Panel();
            fila.Location = new Point(0, y); fila.Width = 236;
            fila.BackColor = Color.Transparent;
            Image img = Imagen(Programa.Txt(n, "_local"));
            int x = 0;
            if (img != null)
            {
                PictureBox pb = new PictureBox();
                pb.Image = img; pb.SizeMode = PictureBoxSizeMode.Zoom;
                pb.Location = new Point(0, 2); pb.Size = new Size(64, 48);
                fila.Controls.Add(pb);
                // With a picture, the text starts at 70, leaving 6 pixels after the 64-wide image,
                // and each label narrows to 236 - 70 = 166.
                x = 70;
            }
            Label titulo = new Label();
            titulo.Text = Programa.Txt(n, "titulo");
            titulo.ForeColor = Programa.ColorDe(n, "color", Color.FromArgb(255, 220, 90));
            titulo.Font = new Font("Tahoma", 9f, FontStyle.Bold);
            titulo.Location = new Point(x, 0); titulo.Size = new Size(236 - x, 18);
            Label texto = new Label();
            texto.Text = Programa.Txt(n, "texto");
            texto.ForeColor = Color.FromArgb(215, 235, 255);
            texto.Font = new Font("Tahoma", 8f);
            texto.Location = new Point(x, 18); texto.Size = new Size(236 - x, 36);
            fila.Controls.Add(titulo); fila.Controls.Add(texto);
            fila.Height = 58;
            // The handlers go on every child control because a click on a child does not reach the
            // row panel.
            foreach (Control c in fila.Controls)
            {
                c.Cursor = Cursors.Hand; c.BackColor = Color.Transparent;
                // url is declared inside the loop body, so each row's handlers capture and open
                // that row's own link.
                c.Click += delegate { Programa.Abrir(url); };
            }
            novedades.Controls.Add(fila);
            y += 62;
        }
    }
}

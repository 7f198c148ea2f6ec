/*
 * A fixed dialog offers three window sizes as BotonMF buttons and marks the one matching the mode
 * passed in with the gold frame. Clicking a button stores that button's key in Elegido and closes
 * the form. Enter closes it with the passed-in mode, and Escape closes it without touching
 * Elegido, so Elegido stays null if nothing was picked.
 */
using System.Drawing;
using System.Windows.Forms;

/// <summary>Selector del tamaño de ventana del cliente (completa / grande / normal).</summary>
class VentanaPantalla : Form
{
    public string Elegido;   // "completa", "grande" o "normal"

    public VentanaPantalla(string modo)
    {
        this.Text = "MiniFighter LAS - Pantalla";
        // If the embedded icon is not found, the error is swallowed and the form opens with the
        // default icon.
        try { Icon = new Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("MF.ico")); } catch { }
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 430);
        BackgroundImage = Programa.Recurso("fondo.png");
        // KeyPreview lets the form's KeyDown see Enter and Escape even while a button has focus.
        DoubleBuffered = true; KeyPreview = true;

        string[,] opciones = new string[,] {
            {"completa", "Pantalla completa",  "Ocupa toda la pantalla"},
            {"grande",   "Ventana grande",     "Ventana de 1200 x 900"},
            {"normal",   "Ventana normal",     "Ventana de 800 x 600"} };
        for (int i = 0; i < 3; i++)
        {
            string clave = opciones[i, 0];
            BotonMF b = new BotonMF(opciones[i, 1], opciones[i, 2]);
            // x=127 centres the 306-wide button in the 560-wide client: (560-306)/2. The rows sit
            // at y=187, 247 and 307, which leaves 8 pixels between 52-pixel buttons.
            b.Location = new Point(127, 187 + i * 60);
            b.Elegido = (clave == modo);
            // clave is a new variable in each iteration, so each handler keeps its own row's key.
            b.Click += delegate { Elegido = clave; Close(); };
            Controls.Add(b);
        }

        Label aviso = new Label();
        aviso.Text = "Se guarda tu elección. Puedes cambiarla cuando quieras con \"Cambiar\".";
        aviso.AutoSize = true; aviso.BackColor = Color.Transparent;
        aviso.ForeColor = Color.FromArgb(170, 190, 220);
        aviso.Font = new Font("Tahoma", 7.5f);
        aviso.Location = new Point(70, 380);
        Controls.Add(aviso);

        if (StartPosition == FormStartPosition.CenterParent && Owner == null)
            StartPosition = FormStartPosition.CenterScreen;
        KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) { Elegido = modo; Close(); }
            if (e.KeyCode == Keys.Escape) Close();
        };
    }
}

// Stand-in del cliente del juego: una ventana "Client" que muestra la linea de comandos recibida
// y la seccion [ddraw] del ddraw.ini de su carpeta de trabajo; queda abierta hasta que se cierra.
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

static class Cliente
{
    [STAThread]
    static void Main()
    {
        StringBuilder sb = new StringBuilder("Linea de comandos: " + Environment.CommandLine + "\r\n\r\n");
        bool enDdraw = false;
        if (File.Exists("ddraw.ini"))
            foreach (string l in File.ReadAllLines("ddraw.ini"))
            {
                if (l.Trim().StartsWith("[")) enDdraw = l.Trim().ToLower() == "[ddraw]";
                if (enDdraw) sb.Append(l + "\r\n");
            }
        Form f = new Form();
        f.Text = "Client";
        f.ClientSize = new Size(520, 320);
        TextBox t = new TextBox();
        t.Multiline = true; t.ReadOnly = true; t.Dock = DockStyle.Fill;
        t.Font = new Font("Tahoma", 9f);
        t.Text = sb.ToString();
        f.Controls.Add(t);
        Application.Run(f);
    }
}

/*
 * A custom-painted clickable control that draws a background image with a bold centred title and a
 * smaller detail line beneath it. While the mouse is over it, it swaps to a highlighted image, and
 * when marked as chosen it adds a gold frame. The mouse enter and leave overrides set the hover
 * flag and invalidate, so OnPaint redraws with the matching image.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Botón editado: imagen de fondo con un texto grande encima (título + detalle).</summary>
class BotonMF : Control
{
    Image normal, luz;
    bool encima;
    /// <summary>
    /// Read only in OnPaint, so it should be set before the control is first shown or followed by a
    /// repaint.
    /// </summary>
    public bool Elegido;       // opción guardada: se marca con un borde dorado
    public string Titulo, Detalle;

    public BotonMF(string titulo, string detalle)
    {
        Titulo = titulo; Detalle = detalle;
        normal = Programa.Recurso("boton.png");
        luz = Programa.Recurso("boton_luz.png");
        Size = new Size(306, 52);
        Cursor = Cursors.Hand;
        // SupportsTransparentBackColor must be on before the transparent BackColor below is
        // assigned, or WinForms rejects it.
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
    }
    protected override void OnMouseEnter(EventArgs e) { encima = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { encima = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Si es la opción elegida, marco exterior dorado para sugerir "ya estás aquí"
        if (Elegido)
        {
            using (Pen gold = new Pen(Color.FromArgb(255, 220, 90), 2f))
                g.DrawRectangle(gold, 1, 1, Width - 3, Height - 3);
        }
        // The 3-pixel inset inside the 306x52 control leaves room for the 2-pixel gold frame drawn
        // at 1,1, so the image never covers it.
        g.DrawImage(encima ? luz : normal, 3, 3, 300, 46);
        using (Font t = new Font("Tahoma", 11.5f, FontStyle.Bold))
        using (Font d = new Font("Tahoma", 8f))
        using (StringFormat fmt = new StringFormat())
        {
            fmt.Alignment = StringAlignment.Center;
            g.DrawString(Titulo, t, Brushes.White, new RectangleF(3, 6, 300, 22), fmt);
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(215, 235, 255)))
                g.DrawString(Detalle, d, sb, new RectangleF(3, 27, 300, 18), fmt);
        }
    }
}

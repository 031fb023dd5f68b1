/*
 * Renders a 144-pixel square PNG key image. It fills the square with a colour chosen by name and
 * draws the title centred in bold sans-serif, then returns the encoded bytes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;

/// <summary>
/// Draws a key image for the pit menu and pit-ready keys: the title, line by line, on a square in the
/// colour of the status image name (neutral, green, red, yellow, blue, camera).
/// </summary>
internal static class PitMenuIcons
{
    private const int Size = 144;

    public static byte[] RenderPng(string action, string title, string colourName)
    {
        // Null becomes empty before Split, which would otherwise throw.
        title = title ?? String.Empty;
        // The font size depends on the line count: "BOX\nNOW" (2 lines) gets 22 px, while
        // "A\nB\nC" (3 lines) gets 18 px.
        using (var bitmap = new Bitmap(Size, Size))
        using (var graphics = Graphics.FromImage(bitmap))
        using (var font = new Font(FontFamily.GenericSansSerif, title.Split('\n').Length > 2 ? 18f : 22f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            graphics.Clear(Background(colourName));
            // Only the exact, case-sensitive "yellow" gets black text, for contrast; every other
            // name gets white text inside a 4-pixel margin.
            using (var brush = new SolidBrush(colourName == "yellow" ? Color.Black : Color.White))
                graphics.DrawString(title, font, brush, new RectangleF(4, 4, Size - 8, Size - 8), format);
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }

    private static Color Background(string colourName)
    {
        switch (colourName)
        {
            case "green": return Color.FromArgb(0, 140, 60);
            case "red": return Color.FromArgb(190, 30, 30);
            case "yellow": return Color.FromArgb(230, 190, 0);
            case "blue": return Color.FromArgb(20, 70, 160);
            case "camera": return Color.FromArgb(60, 60, 90);
            // Any other name, including null or a different case such as "Green", gives dark grey.
            default: return Color.FromArgb(40, 40, 40);
        }
    }
}

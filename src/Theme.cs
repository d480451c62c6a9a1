/*
 * Supplies a shared dark color palette, font factories, loading of embedded images and a
 * border-painting helper for WinForms controls. Every font method builds a new Font on each call,
 * so the caller owns it and should dispose it. Bold picks its typeface from a check that runs
 * once, when the class is first used.
 */
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LanraTec
{
    public static class Theme
    {
        public static readonly Color Bg        = Color.FromArgb(11, 11, 12);
        public static readonly Color Panel     = Color.FromArgb(20, 20, 23);
        public static readonly Color Panel2    = Color.FromArgb(28, 28, 33);
        public static readonly Color Line      = Color.FromArgb(38, 38, 44);
        public static readonly Color LineGold  = Color.FromArgb(59, 47, 22);
        public static readonly Color Text      = Color.FromArgb(240, 238, 232);
        public static readonly Color Muted     = Color.FromArgb(150, 147, 139);
        public static readonly Color Dim       = Color.FromArgb(91, 90, 85);
        public static readonly Color Accent    = Color.FromArgb(233, 180, 76);
        public static readonly Color GoldDeep  = Color.FromArgb(200, 145, 42);
        public static readonly Color Red       = Color.FromArgb(226, 123, 107);
        /// <summary>
        /// Amber has the same RGB as Accent.
        /// </summary>
        public static readonly Color Amber     = Color.FromArgb(233, 180, 76);
        public static readonly Color Green     = Color.FromArgb(87, 192, 138);

        /// <summary>
        /// Evaluated once, at type initialization, so a font installed after that is not seen until
        /// restart.
        /// </summary>
        static readonly bool hasHead = new InstalledFontCollection().Families
            .Any(f => f.Name == "Bahnschrift SemiBold Condensed");

        public static Font Font(float size) { return new Font("Segoe UI", size); }
        public static Font Bold(float size)
        {
            // The condensed face is scaled up, so Bold(10) yields a 12-point Bahnschrift or a
            // 10-point bold Segoe UI.
            return hasHead ? new Font("Bahnschrift SemiBold Condensed", size * 1.2f) : new Font("Segoe UI", size, FontStyle.Bold);
        }
        public static Font Mono(float size) { return new Font("Consolas", size); }

        public static Image Res(string name)
        {
            Stream stream = typeof(Theme).Assembly.GetManifestResourceStream("LanraTec." + name);
            // GDI+ needs this stream open for the image's whole lifetime, so it is not disposed
            // here. Returns null when no resource named "LanraTec." + name exists.
            if (stream != null)
                return Image.FromStream(stream);
            return null;
        }

        public static void Outline(Control c, Color edge, Color stripe, int stripeWidth)
        {
            // Each call adds another Paint handler, so outlining the same control twice draws both
            // sets.
            c.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(edge))
                {
                    // Width - 1 and Height - 1 keep the 1-pixel pen's right and bottom lines
                    // inside the client area.
                    e.Graphics.DrawRectangle(pen, 0, 0, c.Width - 1, c.Height - 1);
                }
                // Passing Color.Empty skips the stripe. Otherwise it is filled after the border,
                // so it covers the left edge.
                if (stripe != Color.Empty)
                {
                    using (SolidBrush brush = new SolidBrush(stripe))
                    {
                        e.Graphics.FillRectangle(brush, 0, 0, stripeWidth, c.Height);
                    }
                }
            };
        }
    }
}

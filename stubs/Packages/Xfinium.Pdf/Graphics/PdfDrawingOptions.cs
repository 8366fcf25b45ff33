// Stand-in for the Xfinium.Pdf package: pens, brushes, colours and the string options src
// sets before DrawLine and DrawString.

namespace Xfinium.Pdf.Graphics
{
    public class PdfRgbColor
    {
        /// <summary>
        /// The constructor is private and Black is the only colour in this stub, unlike the
        /// package's PdfRgbColor, which can be built from any RGB values.
        /// </summary>
        private PdfRgbColor(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        public static PdfRgbColor Black { get; } = new PdfRgbColor(0, 0, 0);

        internal byte R { get; }

        internal byte G { get; }

        internal byte B { get; }
    }

    public class PdfPen
    {
        public PdfPen(PdfRgbColor color, double width)
        {
            Color = color;
            Width = width;
        }

        internal PdfRgbColor Color { get; }

        internal double Width { get; }
    }

    // Text is drawn in black.
    public class PdfBrush
    {
    }

    public enum PdfStringHorizontalAlign
    {
        Left,
        Center,
        Right
    }

    public enum PdfStringVerticalAlign
    {
        Top,
        Middle,
        Bottom
    }

    public class PdfStringAppearanceOptions
    {
        public PdfFont Font { get; set; }

        public PdfBrush Brush { get; set; }
    }

    public class PdfStringLayoutOptions
    {
        public double X { get; set; }

        public double Y { get; set; }

        public PdfStringHorizontalAlign HorizontalAlign { get; set; }

        public PdfStringVerticalAlign VerticalAlign { get; set; }
    }
}

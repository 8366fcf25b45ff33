// Stand-in for the Xfinium.Pdf package: a page's PdfGraphics. Xfinium measures from the top
// left corner with y growing down; PdfPig from the bottom left with y growing up, so y is
// turned over here.

using System;
using System.Linq;
using System.Text;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Xfinium.Pdf.Graphics
{
    public class PdfGraphics
    {
        // Share of the font size above and below the baseline, for vertical alignment.
        private const double Ascent = 0.8;
        private const double Descent = 0.2;

        private readonly PdfFixedDocument _document;
        private readonly PdfPageBuilder _page;

        internal PdfGraphics(PdfFixedDocument document, PdfPageBuilder page)
        {
            _document = document;
            _page = page;
        }

        public void DrawLine(PdfPen pen, double x1, double y1, double x2, double y2)
        {
            var color = pen.Color;
            _page.SetStrokeColor(color.R, color.G, color.B);
            _page.DrawLine(Point(x1, y1), Point(x2, y2), pen.Width);
            _page.ResetColor();
        }

        // Draws text at the layout's X and Y, aligned to that point as the layout says.
        public void DrawString(string text, PdfStringAppearanceOptions appearance, PdfStringLayoutOptions layout)
        {
            if (string.IsNullOrEmpty(text))
                return;

            var font = appearance.Font;
            var added = _document.Use(font);
            text = Drawable(text, font.Size, added);

            var width = Width(text, font.Size, added);
            var x = layout.X;
            if (layout.HorizontalAlign == PdfStringHorizontalAlign.Center)
                x -= width / 2;
            else if (layout.HorizontalAlign == PdfStringHorizontalAlign.Right)
                x -= width;

            var baseline = layout.Y;
            if (layout.VerticalAlign == PdfStringVerticalAlign.Top)
                baseline += Ascent * font.Size;
            else if (layout.VerticalAlign == PdfStringVerticalAlign.Middle)
                baseline += (Ascent - Descent) / 2 * font.Size;
            else
                baseline -= Descent * font.Size;

            _page.AddText(text, font.Size, Point(x, baseline), added);
        }

        // Pages are written when the document is saved, so there is nothing to close.
        public void CompressAndClose()
        {
        }

        private PdfPoint Point(double x, double y)
        {
            return new PdfPoint(x, _page.PageSize.Height - y);
        }

        private double Width(string text, double size, PdfDocumentBuilder.AddedFont font)
        {
            var letters = _page.MeasureText(text, size, new PdfPoint(0, 0), font);
            return letters.Count == 0 ? 0 : letters.Last().EndBaseLine.X - letters.First().StartBaseLine.X;
        }

        // Characters the font cannot draw become '?', as a viewer would show a missing glyph.
        private string Drawable(string text, double size, PdfDocumentBuilder.AddedFont font)
        {
            if (CanDraw(text, size, font))
                return text;
            var drawable = new StringBuilder();
            foreach (var c in text)
                drawable.Append(CanDraw(c.ToString(), size, font) ? c : '?');
            return drawable.ToString();
        }

        private bool CanDraw(string text, double size, PdfDocumentBuilder.AddedFont font)
        {
            try
            {
                _page.MeasureText(text, size, new PdfPoint(0, 0), font);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }
    }
}

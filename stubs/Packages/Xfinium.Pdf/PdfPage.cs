// Stand-in for the Xfinium.Pdf package: PdfPage and the page list. Pages are Letter size
// (612 x 792 points), Xfinium's default.

using UglyToad.PdfPig.Content;
using Xfinium.Pdf.Graphics;

namespace Xfinium.Pdf
{
    public class PdfPageCollection
    {
        private readonly PdfFixedDocument _document;

        internal PdfPageCollection(PdfFixedDocument document)
        {
            _document = document;
        }

        public PdfPage Add()
        {
            return new PdfPage(_document);
        }
    }

    public class PdfPage
    {
        internal PdfPage(PdfFixedDocument document)
        {
            Graphics = new PdfGraphics(document, document.Builder.AddPage(PageSize.Letter));
        }

        public PdfGraphics Graphics { get; }
    }
}

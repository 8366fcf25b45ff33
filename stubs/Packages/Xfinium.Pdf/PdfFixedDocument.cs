// Stand-in for the Xfinium.Pdf package: PdfFixedDocument, its pages and Save. The drawing is
// handed on to PdfPig's PdfDocumentBuilder.

using System.Collections.Generic;
using System.IO;
using UglyToad.PdfPig.Writer;
using Xfinium.Pdf.Graphics;

namespace Xfinium.Pdf
{
    public class PdfFixedDocument
    {
        private readonly Dictionary<PdfFont, PdfDocumentBuilder.AddedFont> _fonts =
            new Dictionary<PdfFont, PdfDocumentBuilder.AddedFont>();

        public PdfFixedDocument()
        {
            Pages = new PdfPageCollection(this);
        }

        public PdfPageCollection Pages { get; }

        internal PdfDocumentBuilder Builder { get; } = new PdfDocumentBuilder();

        public void Save(Stream stream)
        {
            var bytes = Builder.Build();
            stream.Write(bytes, 0, bytes.Length);
        }

        // A font is added to the document the first time a page draws with it.
        internal PdfDocumentBuilder.AddedFont Use(PdfFont font)
        {
            if (!_fonts.TryGetValue(font, out var added))
            {
                added = font.AddTo(Builder);
                _fonts.Add(font, added);
            }
            return added;
        }
    }
}

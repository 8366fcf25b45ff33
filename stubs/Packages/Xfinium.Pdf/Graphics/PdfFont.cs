// Stand-in for the Xfinium.Pdf package: the fonts src draws with. PdfStandardFont is one of
// PdfPig's standard-14 fonts; PdfUnicodeTrueTypeFont embeds the TrueType font it is made from.

using System.IO;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Xfinium.Pdf.Graphics
{
    public abstract class PdfFont
    {
        protected PdfFont(double size)
        {
            Size = size;
        }

        internal double Size { get; }

        internal abstract PdfDocumentBuilder.AddedFont AddTo(PdfDocumentBuilder builder);
    }

    // The Japanese faces have no standard-14 counterpart: they are drawn with the nearest Latin
    // face (Mincho as Times, Gothic as Helvetica), which has no Japanese glyphs.
    public enum PdfStandardFontFace
    {
        Helvetica,
        HelveticaBold,
        HelveticaOblique,
        TimesRoman,
        TimesBold,
        TimesItalic,
        HeiseiMinW3,
        HeiseiKakuGothicW5,
        KozMinProRegular
    }

    public class PdfStandardFont : PdfFont
    {
        private readonly PdfStandardFontFace _face;

        public PdfStandardFont(PdfStandardFontFace face, double size)
            : base(size)
        {
            _face = face;
        }

        internal override PdfDocumentBuilder.AddedFont AddTo(PdfDocumentBuilder builder)
        {
            return builder.AddStandard14Font(Standard14());
        }

        private Standard14Font Standard14()
        {
            switch (_face)
            {
                case PdfStandardFontFace.HelveticaBold:
                    return Standard14Font.HelveticaBold;
                case PdfStandardFontFace.HelveticaOblique:
                    return Standard14Font.HelveticaOblique;
                case PdfStandardFontFace.TimesRoman:
                case PdfStandardFontFace.HeiseiMinW3:
                case PdfStandardFontFace.KozMinProRegular:
                    return Standard14Font.TimesRoman;
                case PdfStandardFontFace.TimesBold:
                    return Standard14Font.TimesBold;
                case PdfStandardFontFace.TimesItalic:
                    return Standard14Font.TimesItalic;
                default:
                    return Standard14Font.Helvetica;
            }
        }
    }

    public class PdfUnicodeTrueTypeFont : PdfFont
    {
        private readonly byte[] _bytes;

        // The font file is read from the stream at once; the glyphs are always embedded.
        public PdfUnicodeTrueTypeFont(Stream stream, double size, bool embed)
            : base(size)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                _bytes = copy.ToArray();
            }
        }

        internal override PdfDocumentBuilder.AddedFont AddTo(PdfDocumentBuilder builder)
        {
            return builder.AddTrueTypeFont(_bytes);
        }
    }
}

// Stand-in for the Windows fonts the return note asks for ("Calibri", "Eras Bold ITC "): PDFsharp
// finds no Windows fonts here, so every family is served from Debian's fonts-dejavu-core.
using System.IO;
using PdfSharp.Fonts;

namespace Jaltelio.Common.Fonts
{
    public class WindowsFontsStandIn : IFontResolver
    {
        private const string FontFolder = "/usr/share/fonts/truetype/dejavu/";

        /// <summary>Sets this resolver once, before the first report.</summary>
        public static void Register()
        {
            if (GlobalFontSettings.FontResolver == null)
            {
                GlobalFontSettings.FontResolver = new WindowsFontsStandIn();
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return new FontResolverInfo("DejaVuSans" + (isBold ? "-Bold" : "") + (isItalic ? (isBold ? "Oblique" : "-Oblique") : ""));
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(FontFolder + faceName + ".ttf");
        }
    }
}

// Stand-in for QuestPDF (not served here), part 3 of 3: fonts for the PDFsharp drawing.
// The report asks for Windows family names (Lang.PdfFont: "Microsoft YaHei", "Segoe UI", ...), which
// Debian does not have. The PDFsharp IFontResolver below maps any family name to the first face of a
// chain of installed TrueType files, and text layout picks, per character, the first face of the chain
// whose cmap holds it: DejaVu Sans (fonts-dejavu-core: Latin, Cyrillic, ℃ ·) and then
// DroidSansFallbackFull (fonts-droid-fallback: CJK, kana, full-width forms), then NanumGothic
// (fonts-nanum, if installed: Hangul, which neither of the first two has).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;

namespace QuestPDF.Drawing
{
    internal sealed class Face
    {
        public string Family, Regular, Bold;   // Bold null: PDFsharp simulates bold
        public HashSet<int> Chars;
    }

    internal sealed class FontChain : IFontResolver
    {
        public static readonly FontChain Instance = new FontChain();
        public readonly List<Face> Faces = new List<Face>();
        private readonly Dictionary<string, string> _files = new Dictionary<string, string>();

        private FontChain()
        {
            const string T = "/usr/share/fonts/truetype/";
            Add("DejaVu Sans", T + "dejavu/DejaVuSans.ttf", T + "dejavu/DejaVuSans-Bold.ttf");
            Add("Droid Sans Fallback", T + "droid/DroidSansFallbackFull.ttf", null);
            Add("NanumGothic", T + "nanum/NanumGothic.ttf", T + "nanum/NanumGothicBold.ttf");
            if (Faces.Count == 0) throw new FileNotFoundException("no TrueType font found under " + T);
        }

        private void Add(string family, string regular, string bold)
        {
            if (!File.Exists(regular)) return;
            Faces.Add(new Face { Family = family, Regular = regular, Bold = bold != null && File.Exists(bold) ? bold : null, Chars = Cmap(File.ReadAllBytes(regular)) });
            _files[regular] = regular;
            if (bold != null) _files[bold] = bold;
        }

        /// <summary>The face to draw c with: the first that has it, else the first face.</summary>
        public Face For(char c)
        {
            foreach (var f in Faces) if (f.Chars.Contains(c)) return f;
            return Faces[0];
        }

        /// <summary>Any family name resolves: a chain family to itself, anything else to the first face.</summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var f = Faces.FirstOrDefault(x => string.Equals(x.Family, familyName, StringComparison.OrdinalIgnoreCase)) ?? Faces[0];
            if (isBold && f.Bold != null) return new FontResolverInfo(f.Bold, false, isItalic);
            return new FontResolverInfo(f.Regular, isBold, isItalic);
        }

        public byte[] GetFont(string faceName) => File.ReadAllBytes(_files[faceName]);

        /// <summary>Code points in the font's Unicode cmap (formats 4 and 12).</summary>
        private static HashSet<int> Cmap(byte[] d)
        {
            int U16(int o) => (d[o] << 8) | d[o + 1];
            long U32(int o) => ((long)U16(o) << 16) | (uint)U16(o + 2);
            var set = new HashSet<int>();
            int cmap = -1;
            for (int i = 0, n = U16(4); i < n; i++)
                if (d[12 + 16 * i] == 'c' && d[13 + 16 * i] == 'm' && d[14 + 16 * i] == 'a' && d[15 + 16 * i] == 'p') cmap = (int)U32(20 + 16 * i);
            if (cmap < 0) return set;
            for (int i = 0, n = U16(cmap + 2); i < n; i++)
            {
                int sub = cmap + (int)U32(cmap + 8 + 8 * i), fmt = U16(sub);
                if (fmt == 4)
                {
                    int segs = U16(sub + 6) / 2, ends = sub + 14, starts = ends + 2 * segs + 2, deltas = starts + 2 * segs, ranges = deltas + 2 * segs;
                    for (int s = 0; s < segs; s++)
                    {
                        int start = U16(starts + 2 * s), end = U16(ends + 2 * s), delta = U16(deltas + 2 * s), ro = U16(ranges + 2 * s);
                        for (int c = start; c <= end && c != 0xFFFF; c++)
                        {
                            int g = ro == 0 ? (c + delta) & 0xFFFF : U16(ranges + 2 * s + ro + 2 * (c - start));
                            if (g != 0) set.Add(c);
                        }
                    }
                }
                else if (fmt == 12)
                    for (long g = 0, n2 = U32(sub + 12); g < n2; g++)
                        for (long c = U32(sub + 16 + 12 * (int)g), e = U32(sub + 20 + 12 * (int)g); c <= e; c++) set.Add((int)c);
            }
            return set;
        }
    }
}

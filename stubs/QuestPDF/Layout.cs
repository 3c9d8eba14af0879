// Stand-in for QuestPDF (not served here), part 2 of 3: the element tree, its layout on pages and
// the drawing through PDFsharp's XGraphics. Each element measures itself in the space it is offered
// (Full: all fits; Partial: part fits, the rest goes on the next page; Wrap: nothing fits here) and
// then draws into the space its parent gives it. Columns and tables keep where they stopped, so the
// next page continues there; an element that has drawn its end starts over (headers repeat).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing
{
    internal enum Fit { Full, Partial, Wrap }

    internal struct Plan
    {
        public float W, H; public Fit Kind;
        public static Plan Full(float w, float h) => new Plan { W = w, H = h, Kind = Fit.Full };
        public static Plan Part(float w, float h) => new Plan { W = w, H = h, Kind = Fit.Partial };
        public static readonly Plan Wrap = new Plan { Kind = Fit.Wrap };
    }

    /// <summary>Page numbers and the drawing surface of the page being laid out (null surface: counting pass).</summary>
    internal static class Ctx
    {
        public const float Eps = 0.01f;
        [ThreadStatic] public static XGraphics G;
        [ThreadStatic] public static int Page, Total;
        [ThreadStatic] private static XGraphics _measure;
        public static XGraphics Measure => _measure ??= XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        public static XColor Color(string hex)
        {
            var h = hex.TrimStart('#');
            if (h.Length == 6) h = "FF" + h;
            uint v = uint.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return XColor.FromArgb((int)(v >> 24), (int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255);
        }
    }

    internal abstract class Element
    {
        public abstract Plan Measure(float w, float h);
        public abstract void Draw(float x, float y, float w, float h);
        public virtual void Style(TextStyle inherited) { }
    }

    /// <summary>A slot that holds one child; wrappers (padding, border, ...) are slots themselves.</summary>
    internal class Slot : Element, IContainer
    {
        public Element Child;
        public override Plan Measure(float w, float h) => Child?.Measure(w, h) ?? Plan.Full(0, 0);
        public override void Draw(float x, float y, float w, float h) => Child?.Draw(x, y, w, h);
        public override void Style(TextStyle s) => Child?.Style(s);
    }

    internal sealed class Padding : Slot
    {
        public float L, T, R, B;
        public override Plan Measure(float w, float h)
        {
            if (h - T - B < -Ctx.Eps) return Plan.Wrap;
            var p = base.Measure(Math.Max(0, w - L - R), Math.Max(0, h - T - B));
            if (p.Kind == Fit.Wrap) return p;
            p.W += L + R; p.H += T + B; return p;
        }
        public override void Draw(float x, float y, float w, float h) => base.Draw(x + L, y + T, Math.Max(0, w - L - R), Math.Max(0, h - T - B));
    }

    internal sealed class Background : Slot
    {
        public string Color;
        public override void Draw(float x, float y, float w, float h)
        {
            Ctx.G?.DrawRectangle(new XSolidBrush(Ctx.Color(Color)), x, y, w, h);
            base.Draw(x, y, w, h);
        }
    }

    internal sealed class Border : Slot
    {
        public float L, T, R, B; public string Color = "#000000";
        public override void Draw(float x, float y, float w, float h)
        {
            base.Draw(x, y, w, h);
            if (Ctx.G == null) return;
            var c = Ctx.Color(Color);
            void Line(float t, float x1, float y1, float x2, float y2) { if (t > 0) Ctx.G.DrawLine(new XPen(c, t), x1, y1, x2, y2); }
            Line(T, x, y, x + w, y); Line(B, x, y + h, x + w, y + h);
            Line(L, x, y, x, y + h); Line(R, x + w, y, x + w, y + h);
        }
    }

    /// <summary>Right alignment: the child takes its own width at the right edge.</summary>
    internal sealed class AlignRight : Slot
    {
        public override Plan Measure(float w, float h) { var p = base.Measure(w, h); if (p.Kind != Fit.Wrap) p.W = w; return p; }
        public override void Draw(float x, float y, float w, float h)
        {
            var p = base.Measure(w, h);
            base.Draw(x + w - p.W, y, p.W, h);
        }
    }

    /// <summary>At most Max high; a child that needs more room than the page has left goes to the next page.</summary>
    internal sealed class MaxHeight : Slot
    {
        public float Max;
        public override Plan Measure(float w, float h)
        {
            var p = base.Measure(w, Max);
            return p.Kind == Fit.Wrap || p.H > h + Ctx.Eps ? Plan.Wrap : p;
        }
        public override void Draw(float x, float y, float w, float h) => base.Draw(x, y, w, Math.Min(h, Max));
    }

    internal sealed class TextDefaults : Slot
    {
        public Func<TextStyle, TextStyle> F;
        public override void Style(TextStyle s) => base.Style(F(s));
    }

    internal sealed class Line : Element
    {
        public float Thickness; public string Color = "#000000";
        public override Plan Measure(float w, float h) => Thickness > h + Ctx.Eps ? Plan.Wrap : Plan.Full(w, Thickness);
        public override void Draw(float x, float y, float w, float h) => Ctx.G?.DrawLine(new XPen(Ctx.Color(Color), Thickness), x, y + Thickness / 2, x + w, y + Thickness / 2);
    }

    /// <summary>A picture scaled to fit the offered area, keeping its aspect ratio.</summary>
    internal sealed class Picture : Element
    {
        private readonly XImage _img;
        public Picture(byte[] data) { _img = XImage.FromStream(new MemoryStream(data)); }
        private (float, float) Size(float w, float h)
        {
            float s = Math.Min(w / _img.PixelWidth, h / _img.PixelHeight);
            return (_img.PixelWidth * s, _img.PixelHeight * s);
        }
        public override Plan Measure(float w, float h) { var (iw, ih) = Size(w, h); return ih <= 0 ? Plan.Wrap : Plan.Full(iw, ih); }
        public override void Draw(float x, float y, float w, float h) { var (iw, ih) = Size(w, h); Ctx.G?.DrawImage(_img, x, y, iw, ih); }
    }

    /// <summary>Items one under another with spacing; breaks between items (and inside breakable items).</summary>
    internal sealed class Stack : Element
    {
        public readonly List<Element> Items = new List<Element>();
        public float Spacing;
        private int _next;

        private IEnumerable<(int i, float y, Plan p)> Fill(float w, float h)
        {
            float y = 0;
            for (int i = _next; i < Items.Count; i++)
            {
                float gap = i > _next ? Spacing : 0;
                var p = Items[i].Measure(w, Math.Max(0, h - y - gap));
                if (p.Kind == Fit.Wrap || y + gap > h + Ctx.Eps) yield break;
                yield return (i, y + gap, p);
                if (p.Kind == Fit.Partial) yield break;
                y += gap + p.H;
            }
        }

        public override Plan Measure(float w, float h)
        {
            if (_next >= Items.Count) return Plan.Full(0, 0);
            var placed = Fill(w, h).ToList();
            if (placed.Count == 0) return Plan.Wrap;
            var last = placed[placed.Count - 1];
            float width = placed.Max(t => t.p.W), height = last.y + last.p.H;
            bool done = last.i == Items.Count - 1 && last.p.Kind == Fit.Full;
            return done ? Plan.Full(width, height) : Plan.Part(width, height);
        }

        public override void Draw(float x, float y, float w, float h)
        {
            foreach (var (i, dy, p) in Fill(w, h).ToList())
            {
                Items[i].Draw(x, y + dy, w, p.H);
                if (p.Kind == Fit.Full) _next = i + 1;
            }
            if (_next >= Items.Count) _next = 0;
        }

        public override void Style(TextStyle s) { foreach (var e in Items) e.Style(s); }
    }

    /// <summary>Items side by side: constant widths first, the rest shared by relative weights. Never breaks.</summary>
    internal sealed class Band : Element
    {
        public readonly List<(Element e, float constant, float relative)> Items = new List<(Element, float, float)>();
        public float Spacing;

        private float[] Widths(float w)
        {
            float free = w - Items.Sum(t => t.constant) - Spacing * Math.Max(0, Items.Count - 1), rel = Items.Sum(t => t.relative);
            return Items.Select(t => t.relative > 0 ? Math.Max(0, free) * t.relative / rel : t.constant).ToArray();
        }

        public override Plan Measure(float w, float h)
        {
            var ws = Widths(w); float height = 0;
            for (int i = 0; i < Items.Count; i++)
            {
                var p = Items[i].e.Measure(ws[i], h);
                // Any item that is only partly placed, or not placed at all, turns the whole band
                // into Wrap, so a row of items never continues on the next page. QuestPDF's Row
                // instead reports a partial render and carries the rest of its items over to the
                // next page.
                if (p.Kind != Fit.Full) return Plan.Wrap;
                height = Math.Max(height, p.H);
            }
            return Plan.Full(Items.Any(t => t.relative > 0) ? w : ws.Sum() + Spacing * Math.Max(0, Items.Count - 1), height);
        }

        public override void Draw(float x, float y, float w, float h)
        {
            var ws = Widths(w);
            for (int i = 0; i < Items.Count; i++) { Items[i].e.Draw(x, y, ws[i], h); x += ws[i] + Spacing; }
        }

        public override void Style(TextStyle s) { foreach (var t in Items) t.e.Style(s); }
    }

    /// <summary>Rows of cells under column widths; the header is drawn again on every page the table reaches.</summary>
    internal sealed class Table : Element
    {
        public readonly List<(float constant, float relative)> Columns = new List<(float, float)>();
        public readonly List<Element> Head = new List<Element>(), Cells = new List<Element>();
        private int _nextRow;

        private float[] Widths(float w)
        {
            float free = w - Columns.Sum(c => c.constant), rel = Columns.Sum(c => c.relative);
            return Columns.Select(c => c.relative > 0 ? Math.Max(0, free) * c.relative / rel : c.constant).ToArray();
        }

        private int RowCount => (Cells.Count + Columns.Count - 1) / Columns.Count;

        private static float Height(List<Element> cells, int from, float[] ws)
        {
            float h = 0;
            for (int c = 0; c < ws.Length && from + c < cells.Count; c++) h = Math.Max(h, cells[from + c].Measure(ws[c], 1e6f).H);
            return h;
        }

        /// <summary>Header height and the heights of the rows that fit in h.</summary>
        private (float head, List<float> rows) Fill(float w, float h)
        {
            var ws = Widths(w);
            float head = Height(Head, 0, ws), y = head;
            var rows = new List<float>();
            for (int r = _nextRow; r < RowCount; r++)
            {
                float rh = Height(Cells, r * ws.Length, ws);
                if (y + rh > h + Ctx.Eps) break;
                rows.Add(rh); y += rh;
            }
            return (head, rows);
        }

        public override Plan Measure(float w, float h)
        {
            var (head, rows) = Fill(w, h);
            if (rows.Count == 0 && _nextRow < RowCount) return Plan.Wrap;
            float total = head + rows.Sum();
            return _nextRow + rows.Count >= RowCount ? Plan.Full(w, total) : Plan.Part(w, total);
        }

        public override void Draw(float x, float y, float w, float h)
        {
            var ws = Widths(w);
            var (head, rows) = Fill(w, h);
            void DrawRow(List<Element> cells, int from, float top, float rh)
            {
                float cx = x;
                for (int c = 0; c < ws.Length && from + c < cells.Count; c++) { cells[from + c].Draw(cx, top, ws[c], rh); cx += ws[c]; }
            }
            DrawRow(Head, 0, y, head); y += head;
            foreach (var rh in rows) { DrawRow(Cells, _nextRow * ws.Length, y, rh); y += rh; _nextRow++; }
            if (_nextRow >= RowCount) _nextRow = 0;
        }

        public override void Style(TextStyle s) { foreach (var e in Head.Concat(Cells)) e.Style(s); }
    }

    internal enum SpanKind { Text, PageNumber, TotalPages }

    internal sealed class Span
    {
        public string Text; public SpanKind Kind;
        public TextStyle Own = new TextStyle(), Used;
        public string Value => Kind == SpanKind.PageNumber ? Ctx.Page.ToString() : Kind == SpanKind.TotalPages ? Ctx.Total.ToString() : Text ?? "";
    }

    /// <summary>A paragraph of spans, wrapped at spaces and between CJK characters. Never breaks across pages.</summary>
    internal sealed class Paragraph : Element
    {
        public readonly List<Span> Spans = new List<Span>();
        public Func<TextStyle, TextStyle> Defaults;

        private sealed class Piece { public string Text; public XFont Font; public XBrush Brush; public float W, Asc, Desc; public bool Space; }
        private sealed class LineOf { public readonly List<Piece> Pieces = new List<Piece>(); public float W, Asc, Desc; }

        public override void Style(TextStyle inherited)
        {
            var b = Defaults != null ? Defaults(inherited) : inherited;
            foreach (var s in Spans) s.Used = s.Own.Over(b);
        }

        private static readonly Dictionary<(string, float, bool), XFont> Fonts = new Dictionary<(string, float, bool), XFont>();
        private static XFont Font(string family, float size, bool bold)
        {
            if (!Fonts.TryGetValue((family, size, bold), out var f))
                Fonts[(family, size, bold)] = f = new XFont(family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            return f;
        }

        private static bool Cjk(char c) => c >= 0x2E80;

        /// <summary>Words (runs of one face without spaces), single spaces and single CJK characters.</summary>
        private IEnumerable<Piece> Pieces()
        {
            foreach (var s in Spans)
            {
                var st = s.Used ?? s.Own.Over(new TextStyle());
                float size = st.Size ?? 12; bool bold = st.Bold ?? false;
                var brush = new XSolidBrush(Ctx.Color(st.Color ?? "#000000"));
                string t = s.Value;
                for (int i = 0; i < t.Length;)
                {
                    var face = FontChain.Instance.For(t[i]);
                    int j = i + 1;
                    if (t[i] == '\n') { yield return new Piece { Text = "\n" }; i = j; continue; }
                    if (!char.IsWhiteSpace(t[i]) && !Cjk(t[i]))
                        while (j < t.Length && !char.IsWhiteSpace(t[j]) && !Cjk(t[j]) && FontChain.Instance.For(t[j]) == face) j++;
                    // the first face goes by the family the style names (the resolver maps any name to it)
                    var font = Font(face == FontChain.Instance.Faces[0] ? st.Family ?? face.Family : face.Family, size, bold);
                    var m = font.Metrics;
                    var text = t.Substring(i, j - i);
                    yield return new Piece
                    {
                        Text = text, Font = font, Brush = brush, Space = char.IsWhiteSpace(t[i]),
                        W = (float)Ctx.Measure.MeasureString(text, font, XStringFormats.BaseLineLeft).Width,
                        Asc = size * m.Ascent / m.UnitsPerEm, Desc = size * Math.Abs(m.Descent) / m.UnitsPerEm,
                    };
                    i = j;
                }
            }
        }

        private List<LineOf> Lines(float w)
        {
            var lines = new List<LineOf> { new LineOf() };
            foreach (var p in Pieces())
            {
                var line = lines[lines.Count - 1];
                if (p.Text == "\n" || (!p.Space && line.Pieces.Count > 0 && line.W + p.W > w + Ctx.Eps))
                {
                    while (line.Pieces.Count > 0 && line.Pieces[line.Pieces.Count - 1].Space) { line.W -= line.Pieces[line.Pieces.Count - 1].W; line.Pieces.RemoveAt(line.Pieces.Count - 1); }
                    lines.Add(line = new LineOf());
                    if (p.Text == "\n") continue;
                }
                if (p.Space && line.Pieces.Count == 0 && lines.Count > 1) continue;
                line.Pieces.Add(p); line.W += p.W;
                line.Asc = Math.Max(line.Asc, p.Asc); line.Desc = Math.Max(line.Desc, p.Desc);
            }
            var first = Spans.Select(s => s.Used ?? s.Own).FirstOrDefault();
            foreach (var l in lines.Where(l => l.Pieces.Count == 0)) { l.Asc = (first?.Size ?? 12) * 0.93f; l.Desc = (first?.Size ?? 12) * 0.24f; }
            return lines;
        }

        public override Plan Measure(float w, float h)
        {
            var lines = Lines(w);
            float height = lines.Sum(l => l.Asc + l.Desc);
            // A paragraph taller than the space left comes back as Wrap as a whole and moves to
            // the next page. QuestPDF's text instead splits between lines and continues the
            // remaining lines on the next page.
            return height > h + Ctx.Eps ? Plan.Wrap : Plan.Full(Math.Min(w, lines.Max(l => l.W)), height);
        }

        public override void Draw(float x, float y, float w, float h)
        {
            foreach (var line in Lines(w))
            {
                float px = x, baseY = y + line.Asc;
                for (int i = 0; i < line.Pieces.Count;)
                {
                    // pieces of one font and colour are drawn as one string
                    var p = line.Pieces[i]; string text = p.Text; float pw = p.W; int j = i + 1;
                    for (; j < line.Pieces.Count && line.Pieces[j].Font == p.Font && line.Pieces[j].Brush == p.Brush; j++) { text += line.Pieces[j].Text; pw += line.Pieces[j].W; }
                    if (Ctx.G != null) Ctx.G.DrawString(text, p.Font, p.Brush, px, baseY, XStringFormats.BaseLineLeft);
                    px += pw; i = j;
                }
                y += line.Asc + line.Desc;
            }
        }
    }
}

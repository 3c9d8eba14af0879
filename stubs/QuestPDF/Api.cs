// Stand-in for QuestPDF (not served here), part 1 of 3: the fluent API, in QuestPDF's namespaces,
// with only the types and members that 001_MoistureLinkNeo/src/PdfReport.cs calls. The calls build
// the element tree of Layout.cs; Document.GeneratePdf lays it out on pages and draws it with PDFsharp.
using System;
using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Like QuestPDF, no document is generated until a licence type is chosen.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }
    public enum Unit { Centimetre }
    public enum ImageScaling { FitArea }

    public interface IContainer { }

    public interface IDocumentContainer { void Page(Action<PageDescriptor> handler); }

    /// <summary>A text style; unset parts come from the enclosing default style.</summary>
    public sealed class TextStyle
    {
        internal string Family, Color; internal float? Size; internal bool? Bold;
        private TextStyle With(Action<TextStyle> set) { var t = (TextStyle)MemberwiseClone(); set(t); return t; }
        public TextStyle FontFamily(string family) => With(t => t.Family = family);
        public TextStyle FontSize(float size) => With(t => t.Size = size);
        public TextStyle FontColor(string color) => With(t => t.Color = color);
        internal TextStyle SemiBold() => With(t => t.Bold = true);
        /// <summary>This style laid over b: what this one sets wins.</summary>
        internal TextStyle Over(TextStyle b) => new TextStyle { Family = Family ?? b.Family, Color = Color ?? b.Color, Size = Size ?? b.Size, Bold = Bold ?? b.Bold };
    }
}

namespace QuestPDF.Helpers
{
    public sealed class PageSize
    {
        public readonly float Width, Height;
        public PageSize(float width, float height) { Width = width; Height = height; }
    }

    public static class PageSizes { public static PageSize A4 => new PageSize(595.28f, 841.89f); }
}

namespace QuestPDF.Fluent
{
    public sealed class Document : IDocumentContainer
    {
        private static readonly object Gate = new object();
        private readonly List<PageDescriptor> _pages = new List<PageDescriptor>();
        private Document() { }

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var d = new Document();
            handler(d);
            return d;
        }

        void IDocumentContainer.Page(Action<PageDescriptor> handler)
        {
            var p = new PageDescriptor();
            handler(p);
            _pages.Add(p);
        }

        /// <summary>Two passes: the first counts the pages (for TotalPages), the second draws them.</summary>
        public void GeneratePdf(string path)
        {
            lock (Gate)
            {
                if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = FontChain.Instance;
                Ctx.Total = 0;
                Ctx.Total = Run(null);
                using var pdf = new PdfDocument();
                Run(pdf);
                pdf.Save(path);
            }
        }

        private int Run(PdfDocument pdf)
        {
            int page = 0;
            foreach (var p in _pages)
            {
                var style = p.Defaults(new TextStyle().FontFamily("Arial").FontSize(12).FontColor("#000000"));
                p.HeaderSlot.Style(style); p.FooterSlot.Style(style); p.ContentSlot.Style(style);
                float m = p.MarginPt, w = p.PageSize.Width - 2 * m, h = p.PageSize.Height - 2 * m;
                while (true)
                {
                    Ctx.Page = ++page;
                    var hp = p.HeaderSlot.Measure(w, h); var fp = p.FooterSlot.Measure(w, h);
                    var cp = p.ContentSlot.Measure(w, h - hp.H - fp.H);
                    if (cp.Kind == Fit.Wrap) throw new InvalidOperationException("QuestPDF: content does not fit on page " + page + ".");
                    XGraphics g = null;
                    if (pdf != null)
                    {
                        var pg = pdf.AddPage();
                        pg.Width = XUnit.FromPoint(p.PageSize.Width); pg.Height = XUnit.FromPoint(p.PageSize.Height);
                        g = XGraphics.FromPdfPage(pg);
                    }
                    Ctx.G = g;
                    try
                    {
                        p.HeaderSlot.Draw(m, m, w, hp.H);
                        p.ContentSlot.Draw(m, m + hp.H, w, cp.H);
                        p.FooterSlot.Draw(m, m + h - fp.H, w, fp.H);
                    }
                    finally { Ctx.G = null; g?.Dispose(); }
                    if (cp.Kind == Fit.Full) break;
                }
            }
            return page;
        }
    }

    public sealed class PageDescriptor
    {
        internal readonly Slot HeaderSlot = new Slot(), FooterSlot = new Slot(), ContentSlot = new Slot();
        internal PageSize PageSize = PageSizes.A4;
        internal float MarginPt;
        internal Func<TextStyle, TextStyle> Defaults = s => s;
        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value, Unit unit) => MarginPt = value * 72f / 2.54f;   // Unit.Centimetre
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Defaults = style;
        public IContainer Header() => HeaderSlot;
        public IContainer Footer() => FooterSlot;
        public IContainer Content() => ContentSlot;
    }

    public sealed class ColumnDescriptor
    {
        internal readonly Stack Stack = new Stack();
        public void Spacing(float value) => Stack.Spacing = value;
        public IContainer Item() { var s = new Slot(); Stack.Items.Add(s); return s; }
    }

    public sealed class RowDescriptor
    {
        internal readonly Band Band = new Band();
        public IContainer RelativeItem(float size = 1) { var s = new Slot(); Band.Items.Add((s, 0, size)); return s; }
        public IContainer ConstantItem(float size) { var s = new Slot(); Band.Items.Add((s, size, 0)); return s; }
    }

    /// <summary>Items fill rows of Columns(n) equal cells; laid out as a column of rows.</summary>
    public sealed class GridDescriptor
    {
        internal int Count = 12; internal float HSpace, VSpace;
        internal readonly List<Slot> Items = new List<Slot>();
        public void Columns(int value) => Count = value;
        public void HorizontalSpacing(float value) => HSpace = value;
        public void VerticalSpacing(float value) => VSpace = value;
        public IContainer Item() { var s = new Slot(); Items.Add(s); return s; }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal readonly Table Table;
        internal TableColumnsDefinitionDescriptor(Table t) { Table = t; }
        public void ConstantColumn(float width) => Table.Columns.Add((width, 0));
        public void RelativeColumn(float size = 1) => Table.Columns.Add((0, size));
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<Element> _cells;
        internal TableCellDescriptor(List<Element> cells) { _cells = cells; }
        public IContainer Cell() { var s = new Slot(); _cells.Add(s); return s; }
    }

    public sealed class TableDescriptor
    {
        internal readonly Table Table = new Table();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Table));
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.Head));
        public IContainer Cell() { var s = new Slot(); Table.Cells.Add(s); return s; }
    }

    public sealed class TextSpanDescriptor
    {
        internal readonly Span Span;
        internal TextSpanDescriptor(Span span) { Span = span; }
        private TextSpanDescriptor Set(Func<TextStyle, TextStyle> f) { Span.Own = f(Span.Own); return this; }
        public TextSpanDescriptor FontSize(float size) => Set(s => s.FontSize(size));
        public TextSpanDescriptor FontColor(string color) => Set(s => s.FontColor(color));
        public TextSpanDescriptor SemiBold() => Set(s => s.SemiBold());
    }

    public sealed class TextDescriptor
    {
        internal readonly Paragraph Paragraph = new Paragraph();
        private TextSpanDescriptor Add(string text, SpanKind kind)
        {
            var s = new Span { Text = text, Kind = kind };
            Paragraph.Spans.Add(s);
            return new TextSpanDescriptor(s);
        }
        public TextSpanDescriptor Span(string text) => Add(text, SpanKind.Text);
        public TextSpanDescriptor CurrentPageNumber() => Add(null, SpanKind.PageNumber);
        public TextSpanDescriptor TotalPages() => Add(null, SpanKind.TotalPages);
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Paragraph.Defaults = style;
    }

    public sealed class LineDescriptor
    {
        internal readonly Line Line;
        internal LineDescriptor(Line line) { Line = line; }
        public LineDescriptor LineColor(string color) { Line.Color = color; return this; }
    }

    public static class ContainerExtensions
    {
        private static T Put<T>(IContainer c, T e) where T : Element { ((Slot)c).Child = e; return e; }

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        { var d = new ColumnDescriptor(); handler(d); Put(c, d.Stack); }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        { var d = new RowDescriptor(); handler(d); Put(c, d.Band); }

        public static void Grid(this IContainer c, Action<GridDescriptor> handler)
        {
            var d = new GridDescriptor(); handler(d);
            var rows = new Stack { Spacing = d.VSpace };
            for (int i = 0; i < d.Items.Count; i += d.Count)
            {
                var band = new Band { Spacing = d.HSpace };
                for (int k = 0; k < d.Count; k++) band.Items.Add((i + k < d.Items.Count ? d.Items[i + k] : new Slot(), 0, 1));
                rows.Items.Add(band);
            }
            Put(c, rows);
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        { var d = new TableDescriptor(); handler(d); Put(c, d.Table); }

        public static TextSpanDescriptor Text(this IContainer c, string text)
        { var d = new TextDescriptor(); Put(c, d.Paragraph); return d.Span(text); }

        public static void Text(this IContainer c, Action<TextDescriptor> handler)
        { var d = new TextDescriptor(); handler(d); Put(c, d.Paragraph); }

        public static void Image(this IContainer c, byte[] data, ImageScaling scaling) => Put(c, new Picture(data));   // ImageScaling.FitArea

        public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => new LineDescriptor(Put(c, new Line { Thickness = thickness }));

        public static IContainer PaddingTop(this IContainer c, float v) => Put(c, new Padding { T = v });
        public static IContainer PaddingBottom(this IContainer c, float v) => Put(c, new Padding { B = v });
        public static IContainer PaddingLeft(this IContainer c, float v) => Put(c, new Padding { L = v });
        public static IContainer PaddingVertical(this IContainer c, float v) => Put(c, new Padding { T = v, B = v });
        public static IContainer PaddingHorizontal(this IContainer c, float v) => Put(c, new Padding { L = v, R = v });
        public static IContainer Background(this IContainer c, string color) => Put(c, new Background { Color = color });
        public static IContainer Border(this IContainer c, float v) => Put(c, new Border { L = v, T = v, R = v, B = v });
        public static IContainer BorderBottom(this IContainer c, float v) => Put(c, new Border { B = v });
        /// <summary>Colours the border just made (Border(...).BorderColor(...)).</summary>
        public static IContainer BorderColor(this IContainer c, string color) { if (c is Border b) b.Color = color; return c; }
        public static IContainer AlignRight(this IContainer c) => Put(c, new AlignRight());
        public static IContainer MaxHeight(this IContainer c, float v) => Put(c, new MaxHeight { Max = v });
        public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> style) => Put(c, new TextDefaults { F = style });
    }
}

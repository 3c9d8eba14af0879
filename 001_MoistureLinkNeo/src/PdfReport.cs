/*
 * Renders a measurement run as a PDF report with QuestPDF. `Generate` lays out a single A4 page
 * template: a header, a footer, and a content column with metadata, a results grid, parameters, a
 * curve image, a sampled data table and signature lines. QuestPDF flows the content onto as many
 * pages as needed and repeats the header and footer on each one. The private extension methods
 * below `Generate` style section titles, result cells and table cells. They share the static
 * colour fields and the `Font` property, so changing a colour there restyles every block that uses
 * it.
 */
namespace MoistureLinkNeo;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

/// <summary>
/// QuestPDF 生成「测定数据」PDF 报告。
/// </summary>
public static class PdfReport
{
    // 三色：维科美拓品牌色 —— 绿主 / 深灰正文 / 灰辅助（淡绿做斑马与高亮底）
    static readonly string Green = "#197F3B";   // 主标题绿（WELVITO）
    /// <summary>
    /// These hex colours are the shared palette for `Generate` and every styling extension, so one
    /// edit here changes all uses at once.
    /// </summary>
    static readonly string TextC = "#1F2937";   // 深灰正文
    static readonly string Muted = "#6B7680";   // 灰色辅助文字
    static readonly string LineC = "#DCE4DF";   // 灰绿细线（表格）
    static readonly string Zebra = "#F6F9F7";   // 极淡绿斑马行
    // 跟随界面语言的字体
    static string Font => Lang.PdfFont;

    /// <summary>
    /// The static constructor runs before the first `Generate` call touches the class, so the
    /// QuestPDF licence setting is in place before any document is built.
    /// </summary>
    static PdfReport()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// weightDecimals and pctDecimals set the fixed decimal places for every weight and percentage,
    /// both in the results grid and in the table. The PDF is written straight to path by
    /// `GeneratePdf` at the end.
    /// </summary>
    public static void Generate(string path, PdfReportData d, int weightDecimals = 4, int pctDecimals = 3)
    {
        // The "F" format gives a fixed number of decimals, e.g. 12.34567 with dd = 4 gives
        // "12.3457". No culture is passed, so the current culture picks the decimal separator.
        string F(double v, int dd) => v.ToString("F" + dd);
        string FW(double v) => F(v, weightDecimals);
        string FP(double v) => F(v, pctDecimals);
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.6f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontFamily(Font).FontSize(9.5f).FontColor(TextC));

                // —— 页眉：品牌 + 报告编号
                page.Header().Column(col =>
                {
                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Column(c =>
                        {
                            c.Item().Text(t =>
                            {
                                t.Span("ixnetix ").FontSize(15).FontColor(Green).SemiBold();
                                t.Span("WELVITO").FontSize(13).FontColor(Green).SemiBold();
                            });
                            c.Item().Text("VM-E 系列卤素水分测定仪 · 水分测定报告")
                                .FontSize(8.5f).FontColor(Muted);
                        });
                        r.ConstantItem(210).AlignRight().Column(c =>
                        {
                            c.Item().Text("SELRELIN_MoistureLink").FontSize(9.5f).SemiBold();
                            c.Item().Text("维科美拓水分测定仪操作终端").FontSize(8).FontColor(Muted);
                            // The report number comes only from ReportTime to the second, so two
                            // reports with the same ReportTime get the same number.
                            c.Item().Text("Report No. " + d.ReportTime.ToString("yyyyMMdd-HHmmss"))
                                .FontSize(8.5f).FontColor(Muted);
                        });
                    });
                    col.Item().PaddingTop(6).LineHorizontal(1).LineColor(Green);
                });

                // —— 页脚：品牌 + 页码
                page.Footer().Column(col =>
                {
                    col.Item().LineHorizontal(0.75f).LineColor(LineC);
                    col.Item().PaddingTop(6).Row(r =>
                    {
                        r.RelativeItem().Text("ixnetix Welvito · welvito.com")
                            .FontSize(8).FontColor(Muted);
                        r.RelativeItem().AlignRight().Text(t =>
                        {
                            t.DefaultTextStyle(x => x.FontSize(8).FontColor(Muted).FontFamily(Font));
                            // QuestPDF fills `CurrentPageNumber` and `TotalPages` at layout time,
                            // so each footer shows its own page and the final page count.
                            t.Span("第 "); t.CurrentPageNumber().SemiBold(); t.Span(" 页 / 共 "); t.TotalPages(); t.Span(" 页");
                        });
                    });
                });

                page.Content().PaddingTop(10).Column(col =>
                {
                    col.Spacing(12);

                    col.Item().Text("水分测定报告").FontSize(17).SemiBold().FontColor(TextC);

                    // —— 样品 / 任务元数据（可选）
                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Text(t =>
                        {
                            t.Span("报告日期：").FontColor(Muted);
                            t.Span(d.ReportTime.ToString("yyyy-MM-dd HH:mm:ss")).SemiBold();
                        });
                        r.RelativeItem().Text(t =>
                        {
                            t.Span("操作员：").FontColor(Muted);
                            // A null or empty Operator, like SampleNo below, prints as "-". Device
                            // is printed without that fallback.
                            t.Span(string.IsNullOrEmpty(d.Operator) ? "-" : d.Operator).SemiBold();
                        });
                        r.RelativeItem().Text(t =>
                        {
                            t.Span("样品编号：").FontColor(Muted);
                            t.Span(string.IsNullOrEmpty(d.SampleNo) ? "-" : d.SampleNo).SemiBold();
                        });
                        r.RelativeItem().Text(t =>
                        {
                            t.Span("设备：").FontColor(Muted);
                            t.Span(d.Device).SemiBold();
                        });
                    });

                    // —— 一、测定结果
                    col.Item().SectionTitle("一、测定结果 Results");
                    // Three columns with six cells give two rows: moisture, solid and run time,
                    // then start weight, end weight and temperature.
                    col.Item().PaddingTop(2).Grid(g =>
                    {
                        g.Columns(3);
                        g.HorizontalSpacing(8);
                        g.VerticalSpacing(8);
                        // Only this cell is marked hero, so it gets the tinted background and a 14
                        // pt green value, and its valueSize is ignored.
                        g.Item().ResultCell("含水率 Moisture", FP(d.Moisture) + " %", true);
                        g.Item().ResultCell("含固率 Solid", FP(d.Solid) + " %", false);
                        // RunSeconds is split with integer division and remainder, e.g. 125 gives
                        // "02:05". D2 only pads to two digits, so 6000 seconds prints "100:00".
                        g.Item().ResultCell("测定时长 Run Time", $"{(d.RunSeconds / 60):D2}:{(d.RunSeconds % 60):D2}", false);
                        g.Item().ResultCell("起始重量 Start", FW(d.StartWeight) + " g", false);
                        g.Item().ResultCell("终止重量 End", FW(d.EndWeight) + " g", false);
                        // In stage heating the label changes and the value is the free-text stage
                        // list at 9 pt, to leave room for longer text; a null or empty list prints
                        // "-". Otherwise the single target temperature is printed with one decimal
                        // at 12 pt.
                        g.Item().ResultCell(d.StageHeat
                            ? "阶段温度 Stages"
                            : "目标温度 Target",
                            d.StageHeat
                                ? (string.IsNullOrEmpty(d.StageTempText) ? "-" : d.StageTempText)
                                : (d.TargetTemp.ToString("0.0") + " ℃"), false, d.StageHeat ? 9f : 12f);
                    });

                    // —— 二、测定参数
                    col.Item().SectionTitle("二、测定参数 Parameters");
                    col.Item().PaddingTop(2).Border(0.75f).BorderColor(LineC).PaddingVertical(8).PaddingHorizontal(10).Row(r =>
                    {
                        r.RelativeItem().Text(t =>
                        {
                            t.Span("加热模式：").FontColor(Muted);
                            t.Span(d.HeatMode).SemiBold();
                        });
                        r.RelativeItem().Text(t =>
                        {
                            t.Span("停机模式：").FontColor(Muted);
                            t.Span(d.StopMode).SemiBold();
                        });
                        r.RelativeItem().Text(t =>
                        {
                            t.Span("停机参数：").FontColor(Muted);
                            t.Span(string.IsNullOrEmpty(d.StopParam) ? "-" : d.StopParam).SemiBold();
                        });
                        r.RelativeItem().Text(t =>
                        {
                            t.Span("采样点数：").FontColor(Muted);
                            t.Span(d.TotalPoints.ToString()).SemiBold();
                        });
                    });

                    // —— 三、测定曲线
                    col.Item().SectionTitle("三、测定曲线 Curve");
                    col.Item().PaddingTop(2).Text(Lang.T("CurvePdfNote")).FontSize(8).FontColor(Muted);
                    // A null or zero-length PNG falls back to placeholder text. FitArea keeps the
                    // aspect ratio within the page width and the 380 pt height cap.
                    if (d.ChartPng is { Length: > 0 })
                    {
                        // 曲线图按比例缩放
                        col.Item().PaddingTop(2).MaxHeight(380).Image(d.ChartPng, ImageScaling.FitArea);
                    }
                    else col.Item().PaddingTop(2).Text("（无曲线数据）").FontColor(Muted);

                    // —— 四、过程数据（抽稀表）
                    col.Item().SectionTitle("四、过程数据 Data");
                    col.Item().PaddingTop(2).PaddingBottom(4).Text(t =>
                    {
                        t.DefaultTextStyle(x => x.FontSize(8).FontColor(Muted));
                        // Rows is printed as given and this method does no thinning itself. The
                        // longer note appears only when TotalPoints exceeds the row count, so
                        // callers must set both to match what they passed.
                        if (d.TotalPoints > d.Rows.Count)
                            t.Span($"共 {d.TotalPoints} 个采样点，下表按等间隔抽稀显示 {d.Rows.Count} 行（全量数据请见 Excel 导出）。");
                        else t.Span($"共 {d.Rows.Count} 个采样点。");
                    });
                    // The first column is a fixed 48 pt for seconds, and the other four share the
                    // rest of the width equally. The header block repeats at the top of each page
                    // the table spans.
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.ConstantColumn(48); c.RelativeColumn(); c.RelativeColumn(); c.RelativeColumn(); c.RelativeColumn();
                        });
                        table.Header(h =>
                        {
                            h.Cell().HeadCell().Text("时间 (s)").FontColor("#FFFFFF").FontSize(9).SemiBold();
                            h.Cell().HeadCell().Text("重量 (g)").FontColor("#FFFFFF").FontSize(9).SemiBold();
                            h.Cell().HeadCell().Text("含水率 (%)").FontColor("#FFFFFF").FontSize(9).SemiBold();
                            h.Cell().HeadCell().Text("含固率 (%)").FontColor("#FFFFFF").FontSize(9).SemiBold();
                            h.Cell().HeadCell().Text("温度 (℃)").FontColor("#FFFFFF").FontSize(9).SemiBold();
                        });
                        for (int i = 0; i < d.Rows.Count; i++)
                        {
                            var row = d.Rows[i];
                            // Odd indexes (1, 3, 5, …) get the pale zebra background; row 0 stays
                            // white.
                            bool zebra = i % 2 == 1;
                            // Each cell inherits the 8.5 pt body style from `BodyCell`. The weight
                            // and percentage columns use the same decimals as the results grid.
                            table.Cell().BodyCell(zebra).Text(row.Sec.ToString());
                            table.Cell().BodyCell(zebra).Text(FW(row.Weight));
                            table.Cell().BodyCell(zebra).Text(FP(row.Moisture));
                            table.Cell().BodyCell(zebra).Text(FP(row.Solid));
                            table.Cell().BodyCell(zebra).Text(row.Temp.ToString("0.0"));
                        }
                    });

                    // —— 签名栏（检验/审核）
                    col.Item().PaddingTop(18).Row(r =>
                    {
                        // The full-width underscores leave blank lines to sign by hand on the
                        // printed report.
                        r.RelativeItem().Text(t => { t.Span("检验员：").FontColor(Muted); t.Span("＿＿＿＿＿＿"); });
                        r.RelativeItem().Text(t => { t.Span("审核员：").FontColor(Muted); t.Span("＿＿＿＿＿＿"); });
                        r.RelativeItem().Text(t => { t.Span("日期：").FontColor(Muted); t.Span("＿＿＿＿＿＿"); });
                    });
                });
            });
        }).GeneratePdf(path);
    }

    // —— 区块标题（绿色标题条 + 细线）
    static void SectionTitle(this IContainer c, string title)
    {
        // Draws a 4 pt green bar beside the title and a thin rule underneath. Because
        // `SectionTitle` is an extension on `IContainer` in a static class, `Generate` can call it
        // as col.Item().SectionTitle(...).
        c.Column(col =>
        {
            col.Item().Row(r =>
            {
                r.ConstantItem(4).PaddingVertical(2).Background(Green);
                r.RelativeItem().PaddingLeft(8).Text(title).FontSize(11).SemiBold().FontColor(TextC);
            });
            col.Item().PaddingTop(3).LineHorizontal(0.75f).LineColor(LineC);
        });
    }

    // 结果格（label/value 对）
    static void ResultCell(this IContainer c, string label, string value, bool hero, float valueSize = 12f)
    {
        // Hero cells use a light green fill and every other cell a near-white fill. Both share the
        // same border and padding, so cells in the same grid row line up.
        c.Background(hero ? "#F0F7F2" : "#FAFCFB").Border(0.75f).BorderColor(LineC).PaddingVertical(8).PaddingHorizontal(10)
         .Column(col =>
         {
             col.Item().Text(label).FontSize(7.5f).FontColor(Muted);
             col.Item().PaddingTop(2).Text(value).FontSize(hero ? 14 : valueSize).SemiBold().FontColor(hero ? Green : TextC);
         });
    }

    // 表格表头 / 表体单元格样式
    static IContainer HeadCell(this IContainer c) => c.Background(Green).PaddingVertical(5).PaddingHorizontal(6);
    /// <summary>
    /// The background alternates by the zebra flag and a thin bottom border separates rows. The
    /// default 8.5 pt text style applies to text added to the returned container, whereas header
    /// cells set their own size and colour.
    /// </summary>
    static IContainer BodyCell(this IContainer c, bool zebra) => c.Background(zebra ? Zebra : "#FFFFFF").BorderBottom(0.5f).BorderColor(LineC).PaddingVertical(4).PaddingHorizontal(6).DefaultTextStyle(x => x.FontSize(8.5f));
}

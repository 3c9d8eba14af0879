/*
 * Drives the program's PDF, xlsx, CSV and history exports the way a user would, then reads the
 * written files back and checks them. Export starts a MainForm action on the UI thread without
 * waiting, answers Mono's save dialog by typing the path into its file-name box, waits for the
 * file and the message that follows, and turns PDFs into text with pdftotext. DemoRunFixture is
 * created once for the ReportTests class, so both of its tests export the same demo run's _live
 * samples and _finalStatus. ReportEdgeTests start their own hosts, with no data or with injected
 * samples and history records.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using NPOI.XSSF.UserModel;

namespace MoistureLinkNeo.Tests
{
    /// <summary>Exports as the user makes them: a button, Mono's save dialog answered, the file read back.</summary>
    static class Export
    {
        /// <summary>Clicks a MainForm button (or runs a MainForm method) without waiting: it opens modal dialogs.</summary>
        public static void Begin(AppHost h, string member) => h.Form.BeginInvoke(new Action(() =>
        {
            // A non-public MainForm field with this name is taken as a control and clicked; if
            // there is none, the name must be a non-public parameterless method, which is invoked.
            // BeginInvoke returns at once, so the test thread stays free to deal with the modal
            // dialogs the action opens.
            var f = typeof(MainForm).GetField(member, BindingFlags.Instance | BindingFlags.NonPublic);
            if (f != null) UserInput.Click((Control)f.GetValue(h.Form));
            else typeof(MainForm).GetMethod(member, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(h.Form, null);
        }));

        /// <summary>Answers Mono's SaveFileDialog (a form) with path, then closes the message that follows; returns its text.</summary>
        public static string SaveAs(AppHost h, string path)
        {
            Form dlg = null;
            // Mono's SaveFileDialog appears as a form whose type name is DialogForm; the lambda
            // assigns dlg as it tests, so the form that was found can be used once WaitFor
            // returns.
            Assert.True(AppHost.WaitFor(() => (dlg = h.Dialogs().FirstOrDefault(f => f.GetType().Name == "DialogForm")) != null), "no save dialog");
            h.Form.BeginInvoke(new Action(() =>
            {
                // The file-name box is the first editable (DropDown) combo box, at any depth,
                // whose current text contains "_20"; First throws if none matches.
                var box = All(dlg).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.Text.Contains("_20"));
                box.Text = path;
                ((Button)dlg.AcceptButton).PerformClick();
            }));
            // Waits up to 20 s for both the file on disk and a dialog that is not the save dialog,
            // which is the message the program shows after writing.
            Assert.True(AppHost.WaitFor(() => File.Exists(path) && h.Dialogs().Any(f => f.GetType().Name != "DialogForm"), 20000), "nothing written to " + path);
            // The texts are joined with newlines, so callers can look in them for the path or a
            // row count.
            return string.Join("\n", h.CloseDialogs(2000));
        }

        /// <summary>
        /// Depth-first flattening of the control tree: each child comes before its own descendants,
        /// so controls inside nested panels are found too.
        /// </summary>
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k)));

        /// <summary>The PDF's text, one string a page (pdftotext from poppler-utils).</summary>
        public static string[] PdfPages(string pdf)
        {
            // -layout keeps table columns on one line separated by spaces, which the row regexes
            // in the tests depend on; "-" sends the text to standard output.
            var p = Process.Start(new ProcessStartInfo("pdftotext", $"-layout \"{pdf}\" -") { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read to the end before WaitForExit, so a full output pipe cannot stall
            // pdftotext while the test waits on it.
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit(20000);
            // pdftotext ends each page with a form feed; blank pieces, such as the one after the
            // last feed, are dropped, so the array length is the page count.
            return text.Split('\f').Where(s => s.Trim().Length > 0).ToArray();
        }

        /// <summary>A new file name in the test's own data folder.</summary>
        public static string Tmp(AppHost h, string ext) => Path.Combine(h.Dir, "export-" + Guid.NewGuid().ToString("N") + ext);
    }

    /// <summary>One demo run (settings check box, ticks as the demo timer makes them), timed stop
    /// mode for 90 ticks, then manual stop mode so the next tick ends the run.</summary>
    public sealed class DemoRunFixture : IDisposable
    {
        public readonly AppHost H = AppHost.Start();
        public DemoRunFixture()
        {
            var stop = H.Field<ComboBox>("_cmbStop");
            // On the UI thread: stop mode index 0 (timed) is set before demo mode is switched on.
            H.Ui(() => { stop.SelectedIndex = 0; H.Field<CheckBox>("_chkDemo").Checked = true; });
            // The demo tick handler is called directly 90 times, with a null sender, instead of
            // waiting for the timer; ReportTests expects more than 60 samples from this.
            for (int i = 0; i < 90; i++) H.Call("DemoTick", null, EventArgs.Empty);
            // Switching to index 1 (manual stop) means the single tick that follows ends the run,
            // which sets the final status the report test reads.
            H.Ui(() => stop.SelectedIndex = 1);
            H.Call("DemoTick", null, EventArgs.Empty);
        }
        public void Dispose() => H.Dispose();
    }

    public class ReportTests : IClassFixture<DemoRunFixture>
    {
        private readonly AppHost h;
        public ReportTests(DemoRunFixture f) { h = f.H; }

        [Fact]
        public void DemoRun_PdfButton_WritesReportOverPages()
        {
            // The form's live sample list is read directly; its last sample is what every export
            // check compares against.
            var live = h.Field<List<MainForm.LiveSample>>("_live");
            Assert.True(live.Count > 60);
            string pdf = Export.Tmp(h, ".pdf");
            Export.Begin(h, "_btnReport");
            // SaveAs returns the message shown after saving, which must name the chosen PDF path.
            Assert.Contains(pdf, Export.SaveAs(h, pdf));

            var pages = Export.PdfPages(pdf);
            Assert.True(pages.Length >= 3, pages.Length + " pages");
            // Every page must carry its own number i + 1 and the total page count; \s* allows for
            // the spacing -layout produces.
            for (int i = 0; i < pages.Length; i++)
                Assert.Matches($@"第\s*{i + 1}\s*页\s*/\s*共\s*{pages.Length}\s*页", pages[i]);
            // the table starts on page 1 or 2 and its header comes again on each later page
            int first = Array.FindIndex(pages, p => p.Contains("时间 (s)"));
            // first is -1 when no page has the table header, which also fails this range check.
            Assert.InRange(first, 0, 1);
            // Skips the page where the table starts and leaves out the last page. With 5 pages and
            // first = 1: Skip(2) gives pages 2, 3 and 4, Take(5 - 1 - 2 = 2) keeps pages 2 and 3,
            // and each of them must repeat the header.
            Assert.All(pages.Skip(first + 1).Take(pages.Length - first - 2), p => Assert.Contains("时间 (s)", p));
            string all = string.Join("\n", pages);
            foreach (var s in new[] { "一、测定结果", "二、测定参数", "三、测定曲线", "四、过程数据", "采样点数：" + live.Count })
                Assert.Contains(s, all);
            // the results are the run's final status; the demo reports no end weight, so the last sample's stands in
            var fin = h.Field<DeviceStatus>("_finalStatus");
            // FmtPct and FmtWeight are the form's own formatters called through reflection, so the
            // expected text is formatted exactly as the report formats it.
            Assert.Contains((string)h.Call("FmtPct", fin.Moisture) + " %", all);
            Assert.Contains((string)h.Call("FmtWeight", fin.StartWeight) + " g", all);
            Assert.Contains((string)h.Call("FmtWeight", live[live.Count - 1].Weight) + " g", all);
            // The last table row must start a line with the last sample's RunSec followed by its
            // weight to three decimals.
            Assert.Matches($@"\n\s*{live[live.Count - 1].RunSec}\s+{live[live.Count - 1].Weight:F3}\s", all);
        }

        [Fact]
        public void DemoRun_SaveData_WritesXlsxWithPictureDataAndChart_AndCsv()
        {
            var live = h.Field<List<MainForm.LiveSample>>("_live");
            Assert.True(h.Ui(() => h.Field<Control>("_btnSaveData").Visible));
            string xlsx = Export.Tmp(h, ".xlsx"), csv = Export.Tmp(h, ".csv");
            Export.Begin(h, "_btnSaveData");
            // The message after saving reports one row per live sample.
            Assert.Contains(live.Count + " rows", Export.SaveAs(h, xlsx));
            using (var fs = File.OpenRead(xlsx))
            {
                var wb = new XSSFWorkbook(fs);
                Assert.Single(wb.GetAllPictures());
                var data = wb.GetSheet("Data");
                // LastRowNum is zero-based, so live.Count means a header in row 0 and then one row
                // per sample.
                Assert.Equal(live.Count, data.LastRowNum);
                var last = data.GetRow(live.Count);
                Assert.Equal(live[live.Count - 1].RunSec, last.GetCell(1).NumericCellValue);
                // Weight is written rounded to four decimals and compared to six decimal places.
                Assert.Equal(Math.Round(live[live.Count - 1].Weight, 4), last.GetCell(2).NumericCellValue, 6);
                // Collects the charts from every sheet's drawing; sheets without a drawing return
                // null and are skipped.
                var charts = Enumerable.Range(0, wb.NumberOfSheets).Select(i => ((XSSFSheet)wb.GetSheetAt(i)).GetDrawingPatriarch())
                    .Where(d => d != null).SelectMany(d => d.GetCharts()).ToList();
                Assert.Single(charts);
                // The workbook's one chart must have a line chart with four series.
                Assert.Equal(4, charts[0].GetCTChart().plotArea.lineChart[0].ser.Count);
            }

            Export.Begin(h, "_btnExportLive");
            Export.SaveAs(h, csv);
            var lines = File.ReadAllLines(csv);
            // One header line and then one line per sample.
            Assert.Equal(live.Count + 1, lines.Length);
            var s = live[live.Count - 1];
            // The last CSV line is rebuilt field by field: time as yyyy-MM-dd HH:mm:ss, RunSec,
            // weight F4, moisture F3, solid F3, temperature to one decimal.
            Assert.Equal(string.Join(",", s.Time.ToString("yyyy-MM-dd HH:mm:ss"), s.RunSec, s.Weight.ToString("F4"), s.Moisture.ToString("F3"), s.Solid.ToString("F3"), s.Temp.ToString("0.0")), lines[lines.Length - 1]);
        }
    }

    public class ReportEdgeTests
    {
        [Fact]
        public void NothingToExport_EachExportSaysSo_AndOpensNoDialog()
        {
            // A fresh host with no run, no samples and no history records.
            using var h = AppHost.Start();
            // Each pair names a MainForm method to invoke and the Lang key of the message it must
            // show when it has nothing to export.
            foreach (var (member, key) in new[] { ("ExportReportPdf", "NoReportData"), ("ExportLive", "NoCurve"), ("ExportHistory", "RecordEmpty") })
            {
                Export.Begin(h, member);
                var texts = h.CloseDialogs(5000);
                Assert.Contains(texts, t => t.Contains(Lang.T(key)));
            }
        }

        [Fact]
        public void LongRun_PdfTableIsThinnedToAbout500Rows_KeepingTheLastSample()
        {
            using var h = AppHost.Start();
            var t0 = DateTime.Now;
            // 1001 synthetic samples one second apart, so RunSec runs 0 to 1000 and each table row
            // can be found by its first number.
            var live = Enumerable.Range(0, 1001).Select(i => new MainForm.LiveSample { Time = t0.AddSeconds(i), RunSec = i, Weight = 5 - i / 1000.0, Moisture = i / 50.0, Solid = 100 - i / 50.0, Temp = 105 }).ToList();
            h.Ui(() => h.Field<List<MainForm.LiveSample>>("_live").AddRange(live));
            string pdf = Export.Tmp(h, ".pdf");
            Export.Begin(h, "ExportReportPdf");
            Export.SaveAs(h, pdf);
            string all = string.Join("\n", Export.PdfPages(pdf));
            // stride ceil(1001 / 500) = 3 keeps samples 0, 3, ... 999 (334 rows); sample 1000 is added
            Assert.Contains("共 1001 个采样点，下表按等间隔抽稀显示 335 行", all);
            // 999 is a multiple of the stride 3 and stays; 1000 is not, and is there only because
            // the last sample is appended; 998 is a dropped sample.
            Assert.Matches(@"\n\s*999\s", all);
            Assert.Matches(@"\n\s*1000\s", all);
            Assert.DoesNotMatch(@"\n\s*998\s", all);
        }

        [Fact]
        public void History_Export_WritesItsRecords_StageRowWithStageBrief()
        {
            using var h = AppHost.Start();
            var recs = new[]
            {
                new HistoryRecord { Index = 0, ReportNo = 12, HeatMode = 1, SetTemp = 105, RunSeconds = 300, Moisture = 12.345, Solid = 87.655, StartWeight = 5.1234, EndWeight = 4.4909, DateTimeText = "2026-12-01 10:00:00" },
                new HistoryRecord { Index = 1, ReportNo = 11, HeatMode = 3, SetTemp = 0, RunSeconds = 420, Moisture = 8.5, Solid = 91.5, StartWeight = 3.2, EndWeight = 2.928, DateTimeText = "2026-11-30 09:00:00" },
                new HistoryRecord { Index = 2 },   // empty slot
            };
            // The records go through the form's own handler, the same one the history list uses.
            foreach (var r in recs) h.Call("OnHistoryRecord", r);
            string xlsx = Export.Tmp(h, ".xlsx");
            Export.Begin(h, "_btnExport");
            Export.SaveAs(h, xlsx);
            using var fs = File.OpenRead(xlsx);
            var sh = new XSSFWorkbook(fs).GetSheet("History");
            // LastRowNum 3 means rows 0 to 3: title, header and the two filled records, without
            // the slot that has only an Index.
            Assert.Equal(3, sh.LastRowNum);   // title, header, two records; the empty slot is left out
            var r0 = sh.GetRow(2);
            // The first eight cells are numeric: Index + 1 (one-based, so Index 0 gives 1.0),
            // report number, moisture, solid, start weight, end weight, run seconds and set
            // temperature.
            Assert.Equal(new object[] { 1.0, 12.0, 12.345, 87.655, 5.1234, 4.4909, 300.0, 105.0 }, Enumerable.Range(0, 8).Select(c => (object)r0.GetCell(c).NumericCellValue));
            Assert.Equal(Lang.HeatModes[1], r0.GetCell(8).StringCellValue);
            Assert.Equal("2026-12-01 10:00:00", r0.GetCell(9).StringCellValue);
            var r1 = sh.GetRow(3);
            // The second record has heat mode 3 and SetTemp 0; column 7 holds the form's
            // StageCacheBrief text in place of a set temperature.
            Assert.Equal((string)h.Call("StageCacheBrief"), r1.GetCell(7).StringCellValue);
            Assert.Equal(Lang.HeatModes[3], r1.GetCell(8).StringCellValue);
        }
    }
}

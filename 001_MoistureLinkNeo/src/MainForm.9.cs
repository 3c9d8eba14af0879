/*
 * Builds the main form's export, history and shutdown behaviour, plus the colour, font and lookup
 * tables the form draws from. Chart export writes a PNG, and the report export thins the live
 * sample list, fills a summary and passes it to PdfReport.Generate. History reading sends one
 * request per index from a background thread while the shared _readingHistory flag blocks
 * re-entry; replies arrive through OnHistoryRecord. That method keeps the grid, _histRows,
 * _history and _histRecs in step, and ExportHistory later writes _history to xlsx, or to csv if
 * that fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Ports;
using System.Windows.Forms;

namespace MoistureLinkNeo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Labels for the rate choices; when stop mode is 2 the report copies the selected rate
        /// combo text, and falls back to "60 s" when nothing is selected.
        /// </summary>
        private static readonly string[] RateTexts = { "10 s", "20 s", "40 s", "50 s", "60 s", "90 s", "120 s", "140 s", "160 s" };

        // =====================================================================
        //  配色 / 字体（深绿边栏 + 浅灰卡片）
        // =====================================================================
        private static readonly Color C_BG = Color.FromArgb(238, 241, 239);
        /// <summary>
        /// The sidebar and its hover colour are both dark greens, so hover shows only as a slight
        /// lightening.
        /// </summary>
        private static readonly Color C_SIDEBAR = Color.FromArgb(22, 49, 31);
        private static readonly Color C_SIDEBAR_HOVER = Color.FromArgb(29, 62, 40);
        private static readonly Color C_PRIMARY = Color.FromArgb(25, 127, 59);
        private static readonly Color C_PRIMARY_DK = Color.FromArgb(20, 107, 49);
        private static readonly Color C_PRIMARY_BG = Color.FromArgb(230, 242, 234);
        private static readonly Color C_TEXT = Color.FromArgb(31, 41, 55);
        private static readonly Color C_MUTED = Color.FromArgb(138, 148, 143);
        private static readonly Color C_DANGER = Color.FromArgb(214, 69, 65);
        private static readonly Color C_WARN = Color.FromArgb(230, 162, 60);
        private static readonly Font F_HERO = new("Segoe UI", 42f, FontStyle.Bold);
        private static readonly Font F_MID = new("Segoe UI Semibold", 15f);
        private static readonly Font F_SMALL = new("Segoe UI Semibold", 14f);
        private static readonly Font F_BIG = new("Segoe UI Semibold", 24f);

        // 实时采样点
        public class LiveSample { public DateTime Time; public int RunSec; public double Weight, Moisture, Solid, Temp; }

        /// <summary>
        /// The chart is rendered at twice its on-screen size and saved straight to the chosen path;
        /// cancelling the dialog returns before anything is rendered or logged.
        /// </summary>
        private void SaveChartImage()
        {
            int w = Math.Max(1, _chart.Width), h = Math.Max(1, _chart.Height);
            using var sfd = new SaveFileDialog();
            sfd.Filter = "PNG 图片 (*.png)|*.png";
            sfd.FileName = $"MoistureCurve_{DateTime.Now:yyyyMMdd_HHmmss}.png";
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            using (var bmp = _chart.RenderToBitmap(2))   // 2 倍分辨率导出
                bmp.Save(sfd.FileName, ImageFormat.Png);
            Logger.Log("操作", Actor, "保存曲线图片", sfd.FileName);
            MessageBox.Show(this, Lang.T("ExportDone") + "\n" + sfd.FileName, AppCode);
        }

        /// <summary>
        /// With no live samples the method only shows a message. Any failure while building or
        /// writing the report is caught and shown together with the exception text.
        /// </summary>
        private void ExportReportPdf()
        {
            if (_live.Count == 0) { MessageBox.Show(this, Lang.T("NoReportData"), AppCode); return; }

            using var sfd = new SaveFileDialog();
            sfd.Filter = "PDF 报告 (*.pdf)|*.pdf";
            sfd.FileName = $"MoistureReport_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            Logger.Log("操作", Actor, "生成 PDF 报告", sfd.FileName);

            try
            {
                // 数据：降采样到约 500 行
                byte[] chart = CurrentChartPng(2);
                var rows = new List<ReportRow>();
                // Ceiling division keeps the table at no more than about 500 rows; for 1234
                // samples step is (1234 + 499) / 500 = 3, giving rows from indices 0, 3, …, 1233.
                int step = Math.Max(1, (_live.Count + 499) / 500);
                for (int i = 0; i < _live.Count; i += step)
                { var s = _live[i]; rows.Add(new ReportRow { Sec = s.RunSec, Weight = s.Weight, Moisture = s.Moisture, Solid = s.Solid, Temp = s.Temp }); }
                // 末行强制包含最终样本
                if (rows.Count == 0 || rows[^1].Sec != _live[^1].RunSec)
                { var s = _live[^1]; rows.Add(new ReportRow { Sec = s.RunSec, Weight = s.Weight, Moisture = s.Moisture, Solid = s.Solid, Temp = s.Temp }); }

                // 摘要优先用设备的最终快照，缺值时退回实时数据/界面设置
                string[] heats = Lang.HeatModes, stops = Lang.StopModes;
                // The final device snapshot wins over the last polled status, and either may be
                // null, so every summary field below checks st before reading it.
                DeviceStatus st = _finalStatus ?? _lastStatus;
                var last = _live[^1];
                // Heat and stop indices are taken from the device only when they fall inside the
                // language tables; otherwise the combo selection is used, and 1 if that is missing
                // too.
                int heat = st != null && st.HeatMode >= 0 && st.HeatMode < heats.Length ? st.HeatMode : (_cmbHeat != null && _cmbHeat.SelectedIndex >= 0 ? _cmbHeat.SelectedIndex : 1);
                int stop = st != null && st.StopMode >= 0 && st.StopMode < stops.Length ? st.StopMode : (_cmbStop != null && _cmbStop.SelectedIndex >= 0 ? _cmbStop.SelectedIndex : 1);
                // A device moisture of zero or less counts as absent. Solid content is derived as
                // 100 minus moisture only when moisture lies within 0..100, for example 12.5 gives
                // 87.5.
                double mc = st != null && st.Moisture > 0 ? st.Moisture : last.Moisture;
                double sc = (mc >= 0 && mc <= 100) ? 100 - mc : last.Solid;
                int run = st != null && st.RunSeconds > 0 ? st.RunSeconds : last.RunSec;
                string param = "-";
                // Stop mode 0 shows the target time in whole minutes (300 s gives "5 min"),
                // falling back to the timer control; mode 2 shows the rate text; any other mode
                // leaves "-".
                if (stop == 0) param = st != null && st.TargetTimeSec > 0 ? Math.Round(st.TargetTimeSec / 60.0) + " min" : _numTimer.Value + " min";
                else if (stop == 2) param = _cmbRate != null && _cmbRate.SelectedIndex >= 0 ? _cmbRate.Text : "60 s";

                // Heat mode 3 marks a staged run; its stage text comes from StageCacheBrief
                // instead of a single target temperature.
                var data = new PdfReportData
                {
                    ReportTime = DateTime.Now,
                    Operator = _deviceUser >= 0 ? Lang.T("DevUser") + " " + _deviceUser : _userName,
                    SampleNo = (st != null && st.ReportNo > 0) ? st.ReportNo.ToString() : "-",
                    Device = "VM-E",
                    StartWeight = (st != null && st.StartWeight > 0) ? st.StartWeight : (_live.Count > 0 ? _live[0].Weight : 0),
                    EndWeight = (st != null && st.EndWeight > 0) ? st.EndWeight : last.Weight,
                    Moisture = mc, Solid = sc, RunSeconds = run,
                    TargetTemp = (st != null && st.TargetTemp > 0) ? st.TargetTemp : (double)_numTarget.Value,
                    StageHeat = heat == 3,
                    StageTempText = heat == 3 ? StageCacheBrief() : null,
                    HeatMode = heats[heat], StopMode = stops[stop], StopParam = param,
                    ChartPng = chart, Rows = rows, TotalPoints = _live.Count
                };

                // 重量小数位随设备精度设置
                PdfReport.Generate(sfd.FileName, data, WeightDecimals, Math.Min(3, Math.Max(2, WeightDecimals - 1)));
                // Choosing Yes opens the PDF through the shell, so it opens in whatever viewer the
                // system associates with .pdf.
                if (MessageBox.Show(this, Lang.T("ExportDone") + "\n" + sfd.FileName + "\n\n" + Lang.T("OpenPdf"),
                    AppCode, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show(this, Lang.T("ReportFail") + ex.Message, AppCode, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Negative input is clamped to zero; 125 gives "02:05", and minutes are not wrapped, so
        /// 6000 gives "100:00".
        /// </summary>
        private string FormatDuration(int sec)
        { if (sec < 0) sec = 0; return $"{sec / 60:D2}:{sec % 60:D2}"; }

        /// <summary>收到一条历史记录：同序号已有行则就地刷新，否则追加</summary>
        private void OnHistoryRecord(HistoryRecord r)
        {
            // A record whose moisture, both weights and run time are all zero is treated as an
            // empty slot: it gets a placeholder row but is kept out of _history and _histRecs.
            bool empty = r.Moisture == 0 && r.StartWeight == 0 && r.EndWeight == 0 && r.RunSeconds == 0;
            string[] vals = empty ? new[] { r.Index.ToString(), r.ReportNo.ToString(), "-", "-", "-", "-", "-", "-", "-", "-" }
                : new[]
                {
                    (r.Index + 1).ToString(), r.ReportNo.ToString(),    // 列“序号”从 1 起显示
                    FmtPct(r.Moisture), FmtPct(r.Solid), FmtWeight(r.StartWeight), FmtWeight(r.EndWeight),
                    r.RunSeconds.ToString(), r.HeatMode == 3 ? StageCacheBrief() : r.SetTemp.ToString("0.0"),
                    r.HeatMode >= 0 && r.HeatMode < Lang.HeatModes.Length ? Lang.HeatModes[r.HeatMode] : r.HeatMode.ToString(),
                    r.DateTimeText
                };
            // _histRows maps a record index to its grid row; the row-count check keeps a stale
            // mapping from indexing past the grid.
            if (_histRows.TryGetValue(r.Index, out int row) && row < _grid.Rows.Count)
            {
                var ex = _grid.Rows[row];
                for (int i = 0; i < 10; i++) ex.Cells[i].Value = vals[i];
                if (!empty)
                {
                    // Replacing by index keeps _history free of duplicates when the same record
                    // arrives again.
                    int k = _history.FindIndex(h => h.Index == r.Index);
                    if (k >= 0) _history[k] = r; else _history.Add(r);
                }
            }
            else
            {
                // New rows are appended in arrival order, and the returned row position is stored
                // so later replies for the same index update that row in place.
                int ix = _grid.Rows.Add(vals);
                _histRows[r.Index] = ix;
                var gr = _grid.Rows[ix];
                if (!empty) _history.Add(r);
            }
            if (!empty)
            {
                _histRecs[r.Index] = r;
                ApplyHistStageCell(_grid.Rows[_histRows[r.Index]], r);
                // A staged record needs stage data for its brief text, so a full stage read starts
                // if the stage cache is not yet complete.
                if (r.HeatMode == 3 && !StageAllLoaded()) ReadStageAllAsync();
            }
            else ApplyHistStageCell(_grid.Rows[_histRows[r.Index]], null);
            // The count reflects only non-empty records, not grid rows.
            _lblHistCount.Text = _history.Count + " " + Lang.T("RecordsLoaded");
        }

        private void ReadLatestHistory()
        {
            // The retry loop below is armed only after this call starts a page read from index 0.
            if (!_connected) { MessageBox.Show(this, Lang.T("NotConnected")); return; }
            if (_readingHistory) return;
            Logger.Log("操作", Actor, "读取最新记录", "从 0 号（最新）起读");
            _numHistIndex.Value = 0;
            ReadHistoryPage();
            // 最新记录可能尚未生成：每 4 s 重读一次，最多 30 次
            _histLatestIdx = 0; _histRetryLeft = 30;
            // The timer is created once; removing the handler before adding it keeps repeated
            // calls from attaching HistRetryTick more than once.
            _histRetryTimer ??= new System.Windows.Forms.Timer { Interval = 4000 };
            _histRetryTimer.Tick -= HistRetryTick; _histRetryTimer.Tick += HistRetryTick; _histRetryTimer.Start();
        }
        private void HistRetryTick(object s, EventArgs e)
        {
            // Ticks that come during a page read are skipped without spending a retry; losing the
            // connection stops the timer.
            if (_readingHistory || !_connected) { if (!_connected) _histRetryTimer.Stop(); return; }
            bool got = _history.Exists(h => h.Index == _histLatestIdx);
            // The counter starts at 30, so after the first tick leaves 29 there are 30 resends in
            // all before the tick that finds 0 stops the timer.
            if (got || _histRetryLeft-- <= 0)
            { if (got) Logger.Log("通讯", Actor, "最新记录重读成功", "序号 " + _histLatestIdx); _histRetryTimer.Stop(); return; }
            // The value 29 is seen only after the first decrement, so the "not yet generated"
            // message is logged once per retry run.
            if (_histRetryLeft == 29) Logger.Log("通讯", Actor, "最新记录未生成", Lang.F("HistWaitFmt", _histLatestIdx));
            Send(Protocol.BuildHistory(_histLatestIdx));
        }

        private void ReadHistoryPage()
        {
            if (!_connected) { MessageBox.Show(this, Lang.T("NotConnected")); return; }
            if (_readingHistory) return;                      // 上一轮未读完不重入
            Logger.Log("操作", Actor, "读取历史记录", "起始序号 " + _numHistIndex.Value);
            // All history collections and the grid are cleared together so row mappings never
            // point at rows from an earlier page.
            _history.Clear(); _grid.Rows.Clear(); _histRows.Clear(); _histRecs.Clear(); _histFramesLogged = 0;
            _histStartIndex = (int)_numHistIndex.Value;
            _btnHistRead.Enabled = false;
            // Requests are paced on a background thread so the 250 ms sleeps do not freeze the UI;
            // replies are handled elsewhere as they arrive.
            var th = new System.Threading.Thread(() =>
            {
                _readingHistory = true;
                try
                {
                    // 逐条请求，每条间隔 250 ms
                    for (int i = 0; i < HistPageSize; i++)
                    {
                        int idx = _histStartIndex + i;
                        // Returning here still runs the finally block, so the flag is cleared and
                        // the button is re-enabled.
                        if (idx > 2000) return;               // 序号上限 2000
                        Send(Protocol.BuildHistory(idx));
                        System.Threading.Thread.Sleep(250);
                    }
                }
                finally
                {
                    _readingHistory = false;
                    // BeginInvoke moves back to the UI thread before touching controls, and on
                    // page 1 stage data is also refreshed.
                    BeginInvoke(new Action(() => { _btnHistRead.Enabled = true; if (_curPage == 1) ReadStageAllAsync(); }));
                }
            }) { IsBackground = true };
            th.Start();
        }

        private void ExportHistory()
        {
            if (_history.Count == 0) { MessageBox.Show(this, Lang.T("RecordEmpty")); return; }
            using var sfd = new SaveFileDialog();
            sfd.Filter = "Excel (*.xlsx)|*.xlsx";
            sfd.FileName = $"SELRELIN_MoistureLink_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            Logger.Log("操作", Actor, "导出历史记录", sfd.FileName + " | " + _history.Count + " 条");
            // If the xlsx export throws, the same records are written as a CSV beside it with the
            // .csv extension, and the message shows that path.
            try { ExportXlsx(sfd.FileName); MessageBox.Show(this, Lang.T("ExportDone")); }
            catch { try { var csv = System.IO.Path.ChangeExtension(sfd.FileName, ".csv"); ExportCsv(csv); MessageBox.Show(this, Lang.T("ExportFail") + csv); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } }
        }

        // ---- xlsx 导出（NPOI） ----
        private void ExportXlsx(string path)
        {
            string[] heats = Lang.HeatModes;
            // FileMode.Create truncates an existing file at the path.
            using var fsOut = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            var wb = new NPOI.XSSF.UserModel.XSSFWorkbook();
            var sh = wb.CreateSheet("History");
            // Row 0 is a title line and row 1 the headers, so data starts at row 2.
            sh.CreateRow(0).CreateCell(0).SetCellValue(AppTitle + " " + Lang.T("History") + " / Welvito");
            string[] hdr = { Lang.T("No"), Lang.T("SampleNo"), Lang.T("WC") + " %", Lang.T("SC") + " %", Lang.T("StartW") + " g", Lang.T("EndW") + " g", Lang.T("RunTime") + " s", Lang.T("SetTemp") + " ℃", Lang.T("HeatMode"), Lang.T("TestTime") };
            var hdrRow = sh.CreateRow(1);
            for (int i = 0; i < hdr.Length; i++) hdrRow.CreateCell(i).SetCellValue(hdr[i]);
            var wrap = wb.CreateCellStyle(); wrap.WrapText = true; wrap.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Center;
            // NPOI column widths are in 1/256 of a character, so 32 * 224 is 28 characters.
            sh.SetColumnWidth(7, 32 * 224);   // “设定温度”列在分段模式下放阶段描述
            int r = 2;
            foreach (var rec in _history)
            {
                var row = sh.CreateRow(r++);
                // Index is stored 0-based and written 1-based, matching the grid.
                row.CreateCell(0).SetCellValue(rec.Index + 1);
                row.CreateCell(1).SetCellValue(rec.ReportNo);
                row.CreateCell(2).SetCellValue(rec.Moisture);
                row.CreateCell(3).SetCellValue(rec.Solid);
                row.CreateCell(4).SetCellValue(rec.StartWeight);
                row.CreateCell(5).SetCellValue(rec.EndWeight);
                row.CreateCell(6).SetCellValue(rec.RunSeconds);
                var stc = row.CreateCell(7);     // 分段模式写阶段描述，否则写设定温度
                // Row height is in twips (1/20 pt), so 16 * 40 gives a 32 pt row for the wrapped
                // stage text.
                if (rec.HeatMode == 3) { stc.SetCellValue(StageCacheBrief()); stc.CellStyle = wrap; row.Height = 16 * 40; }
                else stc.SetCellValue(rec.SetTemp);
                row.CreateCell(8).SetCellValue(rec.HeatMode >= 0 && rec.HeatMode < heats.Length ? heats[rec.HeatMode] : rec.HeatMode.ToString());
                row.CreateCell(9).SetCellValue(rec.DateTimeText);
            }
            wb.Write(fsOut, false);
        }

        /// <summary>
        /// Unlike the xlsx sheet, the CSV writes the heat mode as its raw number.
        /// </summary>
        private void ExportCsv(string path)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("No,SampleNo,WC %,SC %,Start g,End g,Run s,Temp C,HeatMode," + Lang.T("TestTime"));
            foreach (var rec in _history)
                sb.AppendLine(string.Join(",", rec.Index + 1, rec.ReportNo, rec.Moisture, rec.Solid,
                    rec.StartWeight, rec.EndWeight, rec.RunSeconds, rec.HeatMode == 3 ? StageCacheBrief() : rec.SetTemp.ToString(), rec.HeatMode, rec.DateTimeText));
            // The UTF8Encoding(true) argument writes a byte-order mark, which lets spreadsheet
            // programs detect UTF-8 for the localized header text.
            System.IO.File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
        }

        /// <summary>
        /// Polling stops before the port closes, and any error from closing is swallowed so the
        /// form still closes.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Logger.Log("系统", Actor, "退出程序", null);
            _poll?.Stop();
            try { _port?.Close(); } catch { }
            base.OnFormClosing(e);
        }

        // ---- 测试方法预置项 ----
        private class TestMethod { public string Name { get; set; } public int Heat { get; set; } public int Stop { get; set; } public int TargetX10 { get; set; } public int TimerMin { get; set; } public int RateIdx { get; set; } public int[][] Stages { get; set; } }

        // ---- SMTP 发送配置 ----
        private static string SmtpHost = "smtp.qq.com", SmtpUser = "sender@mail.example", SmtpPass = "<SMTP_PASSWORD>", MailTo = "orders@mail.example";
        /// <summary>
        /// Port 587 is the standard SMTP submission port.
        /// </summary>
        private static int SmtpPort = 587;

        // ---- 称量精度 ----
        private static readonly int[] ResolDecimals = { 4, 4, 3, 3, 3, 2, 2, 2 };   // 各精度对应的显示小数位
        /// <summary>
        /// Indexed in parallel with ResolDecimals; both hold 8 entries, so the index that picks a
        /// resolution text also picks its decimal count.
        /// </summary>
        private static readonly string[] ResolTexts = { "0.0001", "0.0005", "0.001", "0.002", "0.005", "0.010", "0.020", "0.050" };
        /// <summary>
        /// Five zero-limit options, selected by index 0 to 4.
        /// </summary>
        private static readonly string[] ZeroLimitTexts = { "0.5%", "0.2%", "0.1%", "0.05%", "0.02%" };   // 索引 0..4 单选

        // ---- 待确认的写操作 ----
        private class PendingWrite { public int Addr; public readonly System.Threading.ManualResetEvent Ack = new(false); }

        /// <summary>卡片内的说明文字</summary>
        private class Caption : Label
        {
            /// <summary>
            /// Places the label at a fixed offset of 22, 16 with a transparent background so the
            /// card colour shows through.
            /// </summary>
            public Caption(Control card, string text)
            {
                Text = text; Font = F_CAP; ForeColor = C_MUTED; AutoSize = true;
                Location = new Point(22, 16); BackColor = Color.Transparent;
            }
        }
    }
}

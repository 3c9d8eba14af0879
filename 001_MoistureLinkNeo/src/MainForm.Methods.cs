/*
 * Runs the method-library page: it builds a toolbar and a checkbox grid and keeps the list of test
 * methods in a JSON file. RefreshMethodList is the central step. It filters `_methods` by the
 * search text into `_methFiltered`, which holds global indices. It then slices the current 8-row
 * page into `_methViewIdx`, which maps each grid row back to a global index. `_methChecked` stores
 * checked global indices, so it survives paging and filtering. Every editing action changes
 * `_methods`, calls SaveMethods, then calls RefreshMethodList, because any insert or removal
 * changes the meaning of the stored indices.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

namespace MoistureLinkNeo {
    // 水分测试方法库 + 分页/查询/批量管理（表格内操作按钮）。
    public partial class MainForm {
        /// <summary>
        /// Builds the toolbar and grid, wires every handler, then loads and shows the list. It must
        /// run after `_pageMeth` exists, because both panels are added to it. Typing in the search
        /// box resets to page 0, since the old page number may exceed the new page count.
        /// </summary>
        void BuildMethodsPage() {
            var bar = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = C_BG };
            _btnNewMeth = MakeBtn(Lang.T("MethNew"), Color.White, C_TEXT, 84, 34); _btnNewMeth.Location = new Point(4, 10); _btnNewMeth.Click += (s, e) => NewMethod();
            _btnRenameMeth = MakeBtn(Lang.T("MethRename"), Color.White, C_TEXT, 100, 34); _btnRenameMeth.Location = new Point(96, 10); _btnRenameMeth.Click += (s, e) => RenameMethod();
            _txtMethSearch = new TextBox { Font = new Font(Lang.UIFont, 9.5f), Size = new Size(200, 28), Location = new Point(212, 11), MaxLength = 50 };
            _txtMethSearch.TextChanged += (s, e) => { _methPage = 0; RefreshMethodList(); };
            _btnPrevMeth = MakeBtn("◀ " + Lang.T("PrevPage"), Color.White, C_TEXT, 90, 34); _btnPrevMeth.Location = new Point(4, 56); _btnPrevMeth.Click += (s, e) => { if (_methPage > 0) { _methPage--; RefreshMethodList(); } };
            _btnNextMeth = MakeBtn(Lang.T("NextPage") + " ▶", Color.White, C_TEXT, 90, 34); _btnNextMeth.Location = new Point(150, 56); _btnNextMeth.Click += (s, e) => { if (_methPage < TotalPages() - 1) { _methPage++; RefreshMethodList(); } };
            _lblMethPage = new Label { Text = "1 / 1", Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, Location = new Point(100, 64), BackColor = Color.Transparent };
            _btnSelPageMeth = MakeBtn(Lang.T("MethSelPage"), Color.White, C_TEXT, 104, 34); _btnSelPageMeth.Location = new Point(248, 56);
            // Toggles the current page as a whole. If every row on the page is already checked,
            // they are all unchecked; otherwise every row on the page is checked. On an empty page
            // `all` starts false and both loops do nothing. For example, with 19 filtered methods
            // on page 2 (0-based), `lo`=16 and `hi`=19.
            _btnSelPageMeth.Click += (s, e) => {
                int lo = _methPage * 8, hi = System.Math.Min(_methFiltered.Count, (_methPage + 1) * 8); bool all = lo < hi;
                for (int i = lo; i < hi; i++) if (!_methChecked.Contains(_methFiltered[i])) { all = false; break; }
                for (int i = lo; i < hi; i++) { if (all) _methChecked.Remove(_methFiltered[i]); else _methChecked.Add(_methFiltered[i]); }
                RefreshMethodList();
            };
            _btnSelAllMeth = MakeBtn(Lang.T("MethSelAll"), Color.White, C_TEXT, 110, 34); _btnSelAllMeth.Location = new Point(360, 56);
            // Works like the page toggle but covers every filtered method, including rows on other
            // pages. It only touches rows that match the current search.
            _btnSelAllMeth.Click += (s, e) => {
                bool all = _methFiltered.Count > 0;
                foreach (int gi in _methFiltered) if (!_methChecked.Contains(gi)) { all = false; break; }
                foreach (int gi in _methFiltered) { if (all) _methChecked.Remove(gi); else _methChecked.Add(gi); }
                RefreshMethodList();
            };
            _lblMethHint = new Label { Text = "", Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, Location = new System.Drawing.Point(740, 20), BackColor = Color.Transparent };
            _btnApplyMeth = MakeBtn("▶ " + Lang.T("MethApply"), C_PRIMARY, Color.White, 110, 34); _btnApplyMeth.Location = new Point(760, 56);
            // SelGlobal turns the highlighted grid row into a global index. A result of -1 means
            // no row is selected, and the user is asked to pick one.
            _btnApplyMeth.Click += (s, e) => { int gi = SelGlobal(); if (gi < 0) { MessageBox.Show(this, Lang.T("MethNeedSelect"), AppCode); return; } ApplyMethod(_methods[gi]); };
            _btnCopyMeth = MakeBtn(Lang.T("MethCopy"), C_PRIMARY_BG, C_PRIMARY_DK, 100, 34); _btnCopyMeth.Location = new Point(878, 56); _btnCopyMeth.Click += (s, e) => CopyMethod();
            _btnDelMeth = MakeBtn(Lang.T("MethDelChecked"), Color.White, C_DANGER, 110, 34); _btnDelMeth.Location = new Point(986, 56); _btnDelMeth.Click += (s, e) => DeleteChecked();
            bar.Controls.AddRange(new Control[] { _btnNewMeth, _btnRenameMeth, _txtMethSearch, _btnPrevMeth, _lblMethPage, _btnNextMeth, _btnSelPageMeth, _btnSelAllMeth, _lblMethHint, _btnApplyMeth, _btnCopyMeth, _btnDelMeth });
            // Keeps the apply, copy and delete buttons and the hint label a fixed distance from
            // the right edge when the bar is resized. The positions set at construction only hold
            // until the first resize.
            bar.Resize += (s, e) => {
                int w = bar.ClientSize.Width;
                _btnApplyMeth.Location = new Point(w - 490, 56); _btnCopyMeth.Location = new Point(w - 372, 56); _btnDelMeth.Location = new Point(w - 264, 56);
                _lblMethHint.Location = new Point(w - 320, 20);
            };

            _methGridCard = new RoundedPanel { Dock = DockStyle.Fill, Padding = new System.Windows.Forms.Padding(10) };
            _gridMeth = new DataGridView { Dock = DockStyle.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Font = new Font(Lang.UIFont, 9f), GridColor = Color.FromArgb(238, 242, 239), EnableHeadersVisualStyles = false, ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(244, 247, 245), ForeColor = C_PRIMARY_DK, Font = new Font(Lang.UIFont, 9f, FontStyle.Bold), SelectionBackColor = Color.FromArgb(244, 247, 245), SelectionForeColor = C_PRIMARY_DK }, DefaultCellStyle = new DataGridViewCellStyle { Font = new Font(Lang.UIFont, 9f), BackColor = Color.White, ForeColor = C_TEXT, SelectionBackColor = C_PRIMARY_BG, SelectionForeColor = C_PRIMARY_DK }, ColumnHeadersHeight = 38, RowTemplate = { Height = 34 } };
            _gridMeth.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single; _gridMeth.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            _gridMeth.Columns.AddRange(new DataGridViewColumn[] {
                new DataGridViewCheckBoxColumn { Name = "chk", HeaderText = " ", Width = 44, AutoSizeMode = DataGridViewAutoSizeColumnMode.None },
                new DataGridViewTextBoxColumn { Name = "name", HeaderText = Lang.T("MethodLibTitle"), ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill },
                new DataGridViewTextBoxColumn { Name = "heat", HeaderText = Lang.T("HeatMode"), ReadOnly = true, Width = 110, AutoSizeMode = DataGridViewAutoSizeColumnMode.None },
                new DataGridViewTextBoxColumn { Name = "stop", HeaderText = Lang.T("StopMode"), ReadOnly = true, Width = 110, AutoSizeMode = DataGridViewAutoSizeColumnMode.None },
                new DataGridViewTextBoxColumn { Name = "temp", HeaderText = Lang.T("TargetTempL"), ReadOnly = true, Width = 168, AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                    DefaultCellStyle = { WrapMode = DataGridViewTriState.True, Alignment = DataGridViewContentAlignment.MiddleLeft } },
                new DataGridViewTextBoxColumn { Name = "param", HeaderText = Lang.T("TimerMin") + " / " + Lang.T("LossRate"), ReadOnly = true, Width = 130, AutoSizeMode = DataGridViewAutoSizeColumnMode.None }
            });
            // A checkbox cell stays dirty until the cell loses focus. Committing the edit here
            // makes CellValueChanged fire as soon as the box is clicked. The loading flag stops
            // this from happening while RefreshMethodList fills the grid.
            _gridMeth.CurrentCellDirtyStateChanged += (s, e) => { if (!_methGridLoading && _gridMeth.IsCurrentCellDirty) { if (_gridMeth.CurrentCell?.ColumnIndex == 0) _gridMeth.CommitEdit(DataGridViewDataErrorContexts.Commit); } };
            // Copies a checkbox click into `_methChecked` through `_methViewIdx`, so the check is
            // stored against the global index and not the grid row. Changes to other columns,
            // header events and rows outside the view map are ignored.
            _gridMeth.CellValueChanged += (s, e) => {
                if (_methGridLoading) return;
                if (e == null || e.ColumnIndex != 0 || e.RowIndex < 0) return;
                if (e.RowIndex >= _methViewIdx.Count) return;
                int gi = _methViewIdx[e.RowIndex];
                if ((bool)_gridMeth.Rows[e.RowIndex].Cells[0].Value) _methChecked.Add(gi); else _methChecked.Remove(gi);
                UpdateMethHint();
            };
            _gridMeth.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) { int gi = SelGlobal(); if (gi >= 0) ApplyMethod(_methods[gi]); } };
            _methGridCard.Controls.Add(_gridMeth);
            _pageMeth.Controls.Add(_methGridCard); _pageMeth.Controls.Add(bar);
            LoadMethods(); RefreshMethodList();
        }

        /// <summary>
        /// Shows the total count, the match count (only while a search is typed) and the checked
        /// count. The checked count includes checks on rows that are currently hidden.
        /// </summary>
        void UpdateMethHint() {
            if (_lblMethHint != null) { bool hasQ = _txtMethSearch != null && _txtMethSearch.Text.Trim().Length > 0; _lblMethHint.Text = Lang.T("TotalPrefix") + _methods.Count + " " + Lang.T("MethodsUnit") + (hasQ ? Lang.T("Matched") + _methFiltered.Count : "") + Lang.T("CheckedCnt") + _methChecked.Count + Lang.T("CntUnit"); }
        }
        /// <summary>
        /// Ceiling division by the page size of 8, never less than 1. For example, 17 matches give
        /// (17+7)/8 = 3 pages, and 0 matches still give 1 page.
        /// </summary>
        int TotalPages() { return System.Math.Max(1, (_methFiltered.Count + 8 - 1) / 8); }
        int SelGlobal() { int r = _gridMeth.CurrentRow?.Index ?? -1; return (r >= 0 && r < _methViewIdx.Count) ? _methViewIdx[r] : -1; }

        /// <summary>
        /// Counts enabled stages among the first 10 entries. A stage only counts when it has at
        /// least 5 values and its first value is 1. A null array counts as 0.
        /// </summary>
        static int StageEnabledCount(TestMethod m) {
            if (m.Stages == null) return 0;
            int n = 0;
            for (int i = 0; i < 10 && i < m.Stages.Length; i++)
                if (m.Stages[i] != null && m.Stages[i].Length >= 5 && m.Stages[i][0] == 1) n++;
            return n;
        }
        /// <summary>
        /// Clamps the index into the bounds of `Protocol.STAGE_LOSS_SECS`, so an out-of-range
        /// stored value shows the first or last entry instead of throwing.
        /// </summary>
        static int StageLossSec(int idx) {
            int i = System.Math.Max(0, System.Math.Min(Protocol.STAGE_LOSS_SECS.Length - 1, idx));
            return Protocol.STAGE_LOSS_SECS[i];
        }
        /// <summary>阶段结束判定口径的显示文本。</summary>
        static string StageEndText(int idx) { return Lang.T("StageEnd" + System.Math.Max(0, System.Math.Min(2, idx))); }

        // 方法表格里多阶段方法的目标温度栏概要（详情用 ToolTip 承载）
        static string StageMethodBrief(TestMethod m) {
            // Only methods with heat mode 3 have a stage summary. The enabled count is taken
            // before the null check because StageEnabledCount already returns 0 for null.
            if (m.Heat != 3) return "";
            int n = StageEnabledCount(m);
            if (m.Stages == null) return Lang.T("MethStageNoData");
            if (n == 0) return Lang.F("MethStageCount", 0);
            var temps = new List<string>();
            // Collects at most the first three enabled stage temperatures, each stored ×10. For
            // example, enabled temperatures 1050, 1200, 800 and 600 give "105.0→120.0→80.0…℃" with
            // a count of 4; the ellipsis appears because n is greater than the 3 temperatures
            // listed.
            for (int i = 0; i < 10 && i < m.Stages.Length && temps.Count < 3; i++) {
                int[] s = m.Stages[i];
                if (s != null && s.Length >= 5 && s[0] == 1) temps.Add((s[1] / 10.0).ToString("0.0"));
            }
            string seq = string.Join("→", temps) + (n > temps.Count ? "…" : "") + "℃";
            return Lang.F("MethStageCount", n) + "：" + seq;
        }
        /// <summary>
        /// Builds the tooltip text with one line for each stage that has at least 5 values, enabled
        /// or not. A filled dot marks an enabled stage and a hollow dot a disabled one. Indices 1
        /// and 4 are divided by 10 for display. Indices 2 and 3 go through clamped lookups, so
        /// out-of-range values do not throw.
        /// </summary>
        static string StageMethodDetail(TestMethod m) {
            if (m.Stages == null) return "";
            var lines = new List<string>();
            for (int i = 0; i < 10 && i < m.Stages.Length; i++) {
                int[] s = m.Stages[i];
                if (s == null || s.Length < 5) continue;
                lines.Add((s[0] == 1 ? "● " : "○ ") + Lang.F("MethStageLine", i + 1,
                    (s[1] / 10.0).ToString("0.0"), StageEndText(s[2]), StageLossSec(s[3]), (s[4] / 10.0).ToString("0.0")));
            }
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Builds the one-line text that the search box also matches against. Stop mode 0 shows the
        /// timer, mode 2 shows the rate text (index clamped to 0–8), and any other value shows
        /// manual mode. Heat and stop indices are clamped before the array lookups.
        /// </summary>
        string MethodSummary(TestMethod m) {
            string stop = m.Stop == 0 ? m.TimerMin + " min" : (m.Stop == 2 ? RateTexts[System.Math.Max(0, System.Math.Min(8, m.RateIdx))] : Lang.T("ManualMode"));
            string tgt = (m.TargetX10 / 10.0).ToString("0.0") + " ℃";
            return Lang.HeatModes[System.Math.Max(0, System.Math.Min(3, m.Heat))] + " / "
                + Lang.StopModes[System.Math.Max(0, System.Math.Min(2, m.Stop))] + " / " + (m.Heat == 3 ? StageMethodBrief(m) : tgt) + " / " + stop;
        }
        void RefreshMethodList() {
            if (_gridMeth == null) return;
            // An empty query matches every method. Otherwise a method matches if its name or its
            // summary contains the query, ignoring case.
            string q = _txtMethSearch?.Text.Trim() ?? "";
            _methFiltered.Clear();
            for (int i = 0; i < _methods.Count; i++) { if (q.Length == 0 || _methods[i].Name.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0 || MethodSummary(_methods[i]).IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0) _methFiltered.Add(i); }
            // Pulls the page back into range after the filter shrinks. For example, if the user
            // was on page 3 and only 5 matches remain, TotalPages is 1 and the page becomes 0.
            if (_methPage >= TotalPages()) _methPage = TotalPages() - 1; if (_methPage < 0) _methPage = 0;
            _methViewIdx.Clear();
            for (int k = _methPage * 8; k < System.Math.Min(_methFiltered.Count, (_methPage + 1) * 8); k++) _methViewIdx.Add(_methFiltered[k]);
            // Raises the loading flag so that filling the checkbox cells does not write back into
            // `_methChecked`. The finally block clears it even if a row fails to fill.
            _methGridLoading = true;
            try {
                _gridMeth.Rows.Clear();
                foreach (int gi in _methViewIdx) {
                    var m = _methods[gi];
                    string stopTxt = m.Stop == 0 ? m.TimerMin + " min" : (m.Stop == 2 ? RateTexts[System.Math.Max(0, System.Math.Min(8, m.RateIdx))] : Lang.T("ManualMode"));
                    int r = _gridMeth.Rows.Add(); var row = _gridMeth.Rows[r];
                    row.Cells[0].Value = _methChecked.Contains(gi);
                    row.Cells[1].Value = m.Name;
                    row.Cells[2].Value = Lang.HeatModes[System.Math.Max(0, System.Math.Min(3, m.Heat))];
                    row.Cells[3].Value = Lang.StopModes[System.Math.Max(0, System.Math.Min(2, m.Stop))];
                    string tval = (m.TargetX10 / 10.0).ToString("0.0") + " ℃";
                    var tc = row.Cells[4];
                    // A multi-stage row shows the brief in the cell and the full stage list in the
                    // tooltip. It is made 50 pixels tall so the wrapped text in this column fits.
                    if (m.Heat == 3) { tc.Value = StageMethodBrief(m); tc.ToolTipText = StageMethodDetail(m); row.Height = 50; }
                    else tc.Value = tval;
                    row.Cells[5].Value = stopTxt;
                }
            } finally { _methGridLoading = false; }
            _lblMethPage.Text = (_methPage + 1) + " / " + TotalPages(); UpdateMethHint();
        }

        /// <summary>
        /// Read or parse failures are ignored and leave the list empty. The empty list then falls
        /// through to four built-in defaults, which are saved at once so the file exists
        /// afterwards.
        /// </summary>
        void LoadMethods() {
            _methods.Clear();
            try { if (File.Exists(MethodsPath)) { var lst = JsonSerializer.Deserialize<List<TestMethod>>(File.ReadAllText(MethodsPath)); if (lst != null) _methods.AddRange(lst); } } catch { }
            if (_methods.Count == 0) {
                _methods.Add(new TestMethod { Name = "标准判定 105℃", Heat = 1, Stop = 0, TargetX10 = 1050, TimerMin = 10, RateIdx = 4 });
                _methods.Add(new TestMethod { Name = "快速筛查 120℃", Heat = 0, Stop = 2, TargetX10 = 1200, TimerMin = 10, RateIdx = 4 });
                _methods.Add(new TestMethod { Name = "低温烘干 80℃", Heat = 2, Stop = 0, TargetX10 = 800, TimerMin = 30, RateIdx = 4 });
                _methods.Add(new TestMethod { Name = "手动模式 105℃", Heat = 1, Stop = 1, TargetX10 = 1050, TimerMin = 10, RateIdx = 4 });
                SaveMethods();
            }
        }
        /// <summary>
        /// Creates the folder first so the first save can succeed. Any write error is swallowed, so
        /// the in-memory list and the file can differ without the user being told.
        /// </summary>
        void SaveMethods() {
            try { Directory.CreateDirectory(Path.GetDirectoryName(MethodsPath)); File.WriteAllText(MethodsPath, JsonSerializer.Serialize(_methods, new JsonSerializerOptions { WriteIndented = true })); } catch { }
        }

        /// <summary>
        /// Captures the current process panel as a method. The target is stored ×10 and truncated,
        /// so 105.5 becomes 1055. A combo with no selection (-1) is stored as 0. Stages are
        /// attached only for heat mode 3 when stage data has been loaded.
        /// </summary>
        TestMethod MethodFromControls(string name) {            // 把当前工艺面板参数封装成一条方法
            var m = new TestMethod { Name = name, Heat = System.Math.Max(0, _cmbHeat.SelectedIndex), Stop = System.Math.Max(0, _cmbStop.SelectedIndex),
                TargetX10 = (int)(_numTarget.Value * 10), TimerMin = (int)_numTimer.Value, RateIdx = System.Math.Max(0, _cmbRate.SelectedIndex) };
            if (m.Heat == 3 && StageAnyLoaded()) m.Stages = StageGetCache();
            return m;
        }
        void NewMethod() {
            // Picks the smallest n whose default name plus " n" is not taken. For example, if
            // names ending in 1 and 2 exist, n becomes 3.
            int n = 1; while (_methods.Any(m => m.Name == Lang.T("MethNewDefault") + " " + n)) n++;
            var seed = new MethodEditForm.Seed { Name = Lang.T("MethNewDefault") + " " + n, Heat = System.Math.Max(0, _cmbHeat.SelectedIndex), Stop = System.Math.Max(0, _cmbStop.SelectedIndex),
                TargetX10 = (int)(_numTarget.Value * 10), TimerMin = (int)_numTimer.Value, RateIdx = System.Math.Max(0, _cmbRate.SelectedIndex), Stages = StageAnyLoaded() ? StageGetCache() : null };
            using (var dlg = new MethodEditForm(this, seed)) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Stages are kept only when the dialog returns heat mode 3. The new method goes to
                // the front, which shifts every global index by one, so the stored checks are
                // cleared.
                var m = new TestMethod { Name = dlg.MethodName, Heat = dlg.Heat, Stop = dlg.Stop, TargetX10 = dlg.TargetX10, TimerMin = dlg.TimerMin, RateIdx = dlg.RateIdx, Stages = (dlg.Heat == 3) ? dlg.Stages : null };
                _methods.Insert(0, m); SaveMethods(); _methPage = 0; RefreshMethodList(); _methChecked.Clear();
                Logger.Log("操作", Actor, Lang.T("MethSaved"), m.Name + "：" + MethodSummary(m));
            }
        }
        void RenameMethod() {
            int gi = SelGlobal(); if (gi < 0) { MessageBox.Show(this, Lang.T("MethNeedSelect"), AppCode); return; }
            // A cancelled, empty or unchanged name leaves everything as it was.
            string nn = PromptInput(_methods[gi].Name, Lang.T("MethRename")); if (string.IsNullOrEmpty(nn) || nn == _methods[gi].Name) return;
            string old = _methods[gi].Name; _methods[gi].Name = nn; SaveMethods(); RefreshMethodList();
            // Reselects the renamed method only if it is still on the current page after the
            // refresh; the new name may no longer match the search.
            if (_methViewIdx.IndexOf(gi) >= 0) _gridMeth.CurrentCell = _gridMeth.Rows[_methViewIdx.IndexOf(gi)].Cells[1];
            Logger.Log("操作", Actor, Lang.T("MethRenamed"), old + " → " + nn);
        }
        void CopyMethod() {
            int gi = SelGlobal(); if (gi < 0) { MessageBox.Show(this, Lang.T("MethNeedSelect"), AppCode); return; }
            var src = _methods[gi];
            // The copy is named "<source> - <suffix>". If that is taken, " 2", " 3" and so on are
            // added until the name is unused.
            string baseName = src.Name + " - " + Lang.T("MethCopySuffix"), name = baseName; int k = 2;
            while (_methods.Any(m => m.Name == name)) name = baseName + " " + (k++);
            // The stage arrays are copied row by row, so editing the copy's stages does not change
            // the source.
            var dup = new TestMethod { Name = name, Heat = src.Heat, Stop = src.Stop, TargetX10 = src.TargetX10, TimerMin = src.TimerMin, RateIdx = src.RateIdx, Stages = src.Stages?.Select(s => s?.ToArray()).ToArray() };
            _methods.Insert(gi + 1, dup);
            // Inserting at gi+1 moves every later method down one place, so checks above gi are
            // moved with them. For example, checks {1,4} with gi=2 become {1,5}.
            var shifted = _methChecked.Select(x => x > gi ? x + 1 : x).ToList(); _methChecked.Clear(); _methChecked.UnionWith(shifted);
            SaveMethods(); RefreshMethodList();
            int gn = _methViewIdx.IndexOf(_methods.IndexOf(dup)); if (gn >= 0) _gridMeth.CurrentCell = _gridMeth.Rows[gn].Cells[1];
            Logger.Log("操作", Actor, Lang.T("MethCopied"), src.Name + " → " + name);
        }
        void DeleteChecked() {
            // With nothing checked, only the highlighted row is deleted; without either, the user
            // is asked to select one.
            var idxs = _methChecked.OrderByDescending(x => x).ToList();
            bool multi = idxs.Count > 0;
            if (idxs.Count == 0) { int gi = SelGlobal(); if (gi < 0) { MessageBox.Show(this, Lang.T("MethNeedSelect"), AppCode); return; } idxs.Add(gi); }
            if (MessageBox.Show(this, Lang.T("MethDelConfirm"), AppCode, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Names are read for the log before any removal, while the indices still point at the
            // right methods.
            Logger.Log("操作", Actor, Lang.T("MethDeletedN"), string.Join("、", idxs.Select(i => _methods[i].Name)));
            // Removing in descending order keeps the remaining indices valid. For example,
            // deleting {5,2} removes index 5 first, so index 2 still refers to the same method.
            foreach (int i in idxs) _methods.RemoveAt(i);
            if (multi) _methChecked.Clear();
            SaveMethods(); RefreshMethodList();
        }
    }
}

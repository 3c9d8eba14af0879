namespace MoistureLinkNeo;

/// <summary>
/// 阶段加热参数：10 组 × 5 字 [启用 0/1, 温度×10, 结束判定 0..2, 失重时间档位, 判定值×10]。
/// editOnly = false：显示主窗体的阶段缓存；已连接时从仪器读取（地址 700 + 10·g）并把改动的组写回，
/// 演示/未连接时只改缓存。editOnly = true：只编辑传入的 rows，不与仪器通讯，结果放在 Stages。
/// </summary>
public class StageHeatForm : Form
{
    private static readonly Color C_BG = Color.FromArgb(238, 241, 239);
    private static readonly Color C_PRIMARY = Color.FromArgb(25, 127, 59);
    private static readonly Color C_PRIMARY_DK = Color.FromArgb(20, 107, 49);
    private static readonly Color C_TEXT = Color.FromArgb(31, 41, 55);
    private static readonly Color C_MUTED = Color.FromArgb(138, 148, 143);
    private static readonly Color C_DANGER = Color.FromArgb(214, 69, 65);

    private readonly MainForm _owner;
    private readonly bool _editOnly;
    private readonly CheckBox[] _chkOn = new CheckBox[10];
    private readonly NumericUpDown[] _numTemp = new NumericUpDown[10];
    private readonly ComboBox[] _cmbEnd = new ComboBox[10];
    private readonly ComboBox[] _cmbLoss = new ComboBox[10];
    private readonly NumericUpDown[] _numVal = new NumericUpDown[10];
    private readonly Label _lblMsg;
    private readonly RoundedButton _btnOk, _btnCancel;
    /// <summary>The groups as last loaded into the editor; only groups that differ are written.</summary>
    private int[][] _loaded;
    private bool _busy;

    /// <summary>The edited groups (editOnly, after OK).</summary>
    public int[][] Stages { get; private set; }

    public StageHeatForm(MainForm owner, bool editOnly, int[][] rows)
    {
        _owner = owner;
        _editOnly = editOnly;
        Text = Lang.T("StgTitle");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(660, 574);
        BackColor = C_BG;
        Font = new Font(Lang.UIFont, 9.5f);

        var head = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = C_PRIMARY };
        head.Controls.Add(new Label { Text = Lang.T("StgTitle"), Font = new Font(Lang.UIFont, 14f, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(22, 10), BackColor = Color.Transparent });
        string sub = editOnly ? Lang.T("StgSubMethod") : owner.StageConnected ? Lang.T("StgSubDevice") : owner.StageDemo ? Lang.T("StgSubDemo") : Lang.T("StgSubCache");
        head.Controls.Add(new Label { Text = sub, Font = new Font(Lang.UIFont, 8.5f), ForeColor = Color.FromArgb(207, 233, 215), AutoSize = true, Location = new Point(24, 40), BackColor = Color.Transparent });

        var card = new RoundedPanel { Location = new Point(14, 76), Size = new Size(632, 420) };
        int[] colX = { 18, 62, 150, 262, 408, 518, 620 };
        string[] caps = { Lang.T("Stage"), Lang.T("StageColEnable"), Lang.T("StgColTemp"), Lang.T("StgColEnd"), Lang.T("StgColLoss"), Lang.T("StgColValue") };
        for (int c = 0; c < caps.Length; c++)
            card.Controls.Add(new Label { Text = caps[c], Font = new Font(Lang.UIFont, 8.5f, FontStyle.Bold), ForeColor = C_PRIMARY_DK, AutoEllipsis = true,
                Location = new Point(colX[c], 14), Size = new Size(colX[c + 1] - colX[c] - 4, 20), BackColor = Color.Transparent });
        string[] ends = { Lang.T("StageEnd0"), Lang.T("StageEnd1"), Lang.T("StageEnd2") };
        object[] losses = Protocol.STAGE_LOSS_SECS.Select(s => (object)(s + " s")).ToArray();
        for (int g = 0; g < 10; g++)
        {
            int y = 42 + g * 37;
            card.Controls.Add(new Label { Text = (g + 1).ToString(), Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = C_TEXT, AutoSize = true, Location = new Point(colX[0] + 6, y + 3), BackColor = Color.Transparent });
            _chkOn[g] = new CheckBox { Location = new Point(colX[1] + 14, y + 4), Size = new Size(20, 20), BackColor = Color.Transparent };
            _numTemp[g] = new NumericUpDown { Location = new Point(colX[2], y), Size = new Size(100, 26), Minimum = 0, Maximum = 270, DecimalPlaces = 1, Increment = 0.5M };
            _cmbEnd[g] = new ComboBox { Location = new Point(colX[3], y), Size = new Size(132, 26), DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbEnd[g].Items.AddRange(ends);
            _cmbLoss[g] = new ComboBox { Location = new Point(colX[4], y), Size = new Size(96, 26), DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbLoss[g].Items.AddRange(losses);
            _numVal[g] = new NumericUpDown { Location = new Point(colX[5], y), Size = new Size(96, 26), Minimum = 0, Maximum = 6553.5M, DecimalPlaces = 1 };
            card.Controls.AddRange(new Control[] { _chkOn[g], _numTemp[g], _cmbEnd[g], _cmbLoss[g], _numVal[g] });
        }

        _lblMsg = new Label { Text = "", Location = new Point(18, 508), Size = new Size(380, 52), ForeColor = C_MUTED, BackColor = Color.Transparent };
        _btnOk = new RoundedButton { Text = editOnly || !owner.StageConnected ? Lang.T("DialogOK") : Lang.T("StgWrite"), Size = new Size(116, 38), Location = new Point(408, 516),
            BaseColor = C_PRIMARY, HoverColor = C_PRIMARY_DK, TextColor = Color.White, Font = new Font(Lang.UIFont, 10f, FontStyle.Bold), Radius = 10 };
        _btnOk.Click += (s, e) => OnOk();
        _btnOk.EnabledChanged += (s, e) => _btnOk.BaseColor = _btnOk.Enabled ? C_PRIMARY : Color.FromArgb(196, 208, 200);
        _btnCancel = new RoundedButton { Text = Lang.T("DialogCancel"), Size = new Size(110, 38), Location = new Point(534, 516),
            BaseColor = Color.White, HoverColor = Color.FromArgb(240, 244, 241), TextColor = C_TEXT, BorderColor = Color.FromArgb(227, 232, 229), Radius = 10 };
        _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.AddRange(new Control[] { head, card, _lblMsg, _btnOk, _btnCancel });

        LoadRows(editOnly ? rows : owner.StageGetCache());
        if (!editOnly && owner.StageConnected) Shown += (s, e) => ReadDevice();
    }

    /// <summary>Puts groups into the editor; missing rows are all zero and values are clamped to the controls' ranges.</summary>
    private void LoadRows(int[][] rows)
    {
        for (int g = 0; g < 10; g++)
        {
            int[] w = rows != null && g < rows.Length && rows[g] != null && rows[g].Length >= 5 ? rows[g] : new int[5];
            _chkOn[g].Checked = w[0] == 1;
            _numTemp[g].Value = Math.Max(_numTemp[g].Minimum, Math.Min(_numTemp[g].Maximum, w[1] / 10m));
            _cmbEnd[g].SelectedIndex = Math.Max(0, Math.Min(2, w[2]));
            _cmbLoss[g].SelectedIndex = Math.Max(0, Math.Min(_cmbLoss[g].Items.Count - 1, w[3]));
            _numVal[g].Value = Math.Max(_numVal[g].Minimum, Math.Min(_numVal[g].Maximum, w[4] / 10m));
        }
        _loaded = Collect();
    }

    private int[][] Collect()
    {
        var rows = new int[10][];
        for (int g = 0; g < 10; g++)
            rows[g] = new[] { _chkOn[g].Checked ? 1 : 0, (int)Math.Round(_numTemp[g].Value * 10m), Math.Max(0, _cmbEnd[g].SelectedIndex),
                Math.Max(0, _cmbLoss[g].SelectedIndex), (int)Math.Round(_numVal[g].Value * 10m) };
        return rows;
    }

    private static int[,] ToGrid(int[][] rows)
    {
        var w = new int[10, 5];
        for (int g = 0; g < 10; g++) for (int k = 0; k < 5; k++) w[g, k] = rows[g][k];
        return w;
    }

    private void Msg(string text, bool error)
    {
        _lblMsg.ForeColor = error ? C_DANGER : C_MUTED;
        _lblMsg.Text = text;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _btnOk.Enabled = !busy;
    }

    /// <summary>Reads the 10 groups on the owner's worker; a complete read replaces the cache.</summary>
    private void ReadDevice()
    {
        SetBusy(true);
        Msg(Lang.T("StgReading"), false);
        _owner.StageWork(() =>
        {
            var got = new int[10][];
            int n = 0;
            for (int g = 0; g < 10; g++)
            {
                byte[] r = _owner.StageReadGroup(g);
                if (r == null || r.Length < 10) continue;
                got[g] = new int[5];
                for (int k = 0; k < 5; k++) got[g][k] = Protocol.GetWord(r, k * 2);
                n++;
            }
            _owner.StageUi(() =>
            {
                if (n == 10) _owner.StageSetCache(ToGrid(got));
                if (IsDisposed) return;
                // Groups without a reply keep the cached values.
                var cache = _owner.StageGetCache();
                for (int g = 0; g < 10; g++) if (got[g] == null) got[g] = cache[g];
                LoadRows(got);
                SetBusy(false);
                if (n == 10) Msg(Lang.F("StgReadOkFmt", n), false);
                else Msg(Lang.F("StgReadFailFmt", n), true);
            });
        });
    }

    private void OnOk()
    {
        if (_busy) return;
        var rows = Collect();
        if (_editOnly) { Stages = rows; DialogResult = DialogResult.OK; Close(); return; }
        if (!_owner.StageConnected)
        {
            // Demo or offline: the edits only go to the stage cache.
            _owner.StageSetCache(ToGrid(rows));
            DialogResult = DialogResult.OK; Close();
            return;
        }
        var changed = Enumerable.Range(0, 10).Where(g => !rows[g].SequenceEqual(_loaded[g])).ToList();
        if (changed.Count == 0) { DialogResult = DialogResult.OK; Close(); return; }
        SetBusy(true);
        Msg(Lang.T("StgWriting"), false);
        _owner.StageWork(() =>
        {
            var failed = new List<int>();
            foreach (int g in changed)
                if (!_owner.StageWriteGroup(g, rows[g])) failed.Add(g);
            _owner.StageUi(() =>
            {
                // The cache takes the written groups; a failed group keeps what was loaded.
                var keep = rows.Select((r, g) => failed.Contains(g) ? _loaded[g] : r).ToArray();
                _owner.StageSetCache(ToGrid(keep));
                if (IsDisposed) return;
                SetBusy(false);
                if (failed.Count == 0) { DialogResult = DialogResult.OK; Close(); return; }
                _loaded = keep;
                Msg(Lang.F("StgWriteFailFmt", string.Join(", ", failed.Select(g => g + 1))), true);
            });
        });
    }
}

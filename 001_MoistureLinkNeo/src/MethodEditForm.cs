/*
 * Collects a new test method's parameters in a modal dialog that starts from a Seed and publishes
 * them through read-only properties only when OK is pressed with a non-blank name. The constructor
 * clamps each seed value into its control's range and then hooks the heat and stop combos to
 * UpdateFields. UpdateFields shows one of several controls that share a position. The stage array
 * lives in _stages, is replaced only when StageHeatForm returns OK, and is copied to Stages in
 * OnOk, so callers should read the properties only after ShowDialog returns OK.
 */
namespace MoistureLinkNeo;

/// <summary>
/// 新建测试方法：名称、加热方式、停止方式、目标温度、定时分钟、失重速率；
/// 加热方式 3（阶段加热）时由「阶段参数设置」编辑本方法的 10 组阶段（不与仪器通讯）。
/// </summary>
public class MethodEditForm : Form
{
    /// <summary>初值（MainForm.NewMethod 按当前工艺参数填入）。</summary>
    public class Seed
    {
        public string Name { get; set; }
        public int Heat { get; set; }
        public int Stop { get; set; }
        /// <summary>
        /// Temperature in tenths of a degree; the constructor divides by 10, so 1055 appears as
        /// 105.5 in the spin box.
        /// </summary>
        public int TargetX10 { get; set; }
        public int TimerMin { get; set; }
        /// <summary>
        /// Index into Protocol.LOSS_RATE_SECS, which also fills the rate combo.
        /// </summary>
        public int RateIdx { get; set; }
        /// <summary>
        /// StagesText counts only inner arrays that are non-null, have at least five values and
        /// start with 1, and it reads the second value as tenths of a degree; the outer array may
        /// be null.
        /// </summary>
        public int[][] Stages { get; set; }
    }

    private static readonly Color C_PRIMARY = Color.FromArgb(25, 127, 59);
    private static readonly Color C_PRIMARY_DK = Color.FromArgb(20, 107, 49);
    private static readonly Color C_TEXT = Color.FromArgb(31, 41, 55);
    private static readonly Color C_MUTED = Color.FromArgb(138, 148, 143);

    private readonly MainForm _owner;
    private readonly TextBox _txtName;
    private readonly ComboBox _cmbHeat, _cmbStop, _cmbRate;
    private readonly NumericUpDown _numTarget, _numTimer;
    private readonly Label _lblTarget, _lblTimer, _lblRate, _lblStages;
    private readonly RoundedButton _btnStages, _btnOk, _btnCancel;
    /// <summary>
    /// Working stage array: it starts as the seed's array reference and is swapped for each
    /// StageHeatForm result, and Stages receives it only in OnOk.
    /// </summary>
    private int[][] _stages;

    /// <summary>
    /// These result properties are assigned only in OnOk, so after Cancel they keep their defaults
    /// (null name and stages, zero numbers).
    /// </summary>
    public string MethodName { get; private set; }
    public int Heat { get; private set; }
    public int Stop { get; private set; }
    public int TargetX10 { get; private set; }
    public int TimerMin { get; private set; }
    public int RateIdx { get; private set; }
    public int[][] Stages { get; private set; }

    public MethodEditForm(MainForm owner, Seed seed)
    {
        _owner = owner;
        _stages = seed.Stages;
        Text = Lang.T("MedTitle");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(480, 398);
        BackColor = Color.White;
        Font = new Font(Lang.UIFont, 9.5f);

        var head = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = C_PRIMARY };
        head.Controls.Add(new Label { Text = Lang.T("MedTitle"), Font = new Font(Lang.UIFont, 14f, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(22, 13), BackColor = Color.Transparent });

        _txtName = new TextBox { Location = new Point(24, 94), Size = new Size(432, 28), Text = seed.Name ?? "", MaxLength = 30, BorderStyle = BorderStyle.FixedSingle, Font = new Font(Lang.UIFont, 10f) };
        _cmbHeat = new ComboBox { Location = new Point(24, 156), Size = new Size(200, 26), DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbHeat.Items.AddRange(Lang.HeatModes);
        _cmbStop = new ComboBox { Location = new Point(256, 156), Size = new Size(200, 26), DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbStop.Items.AddRange(Lang.StopModes);
        _lblTarget = Cap(Lang.T("TargetTempL"), 24, 196);
        // Allows 0–270 with one decimal in 0.5 steps, which maps to TargetX10 values 0–2700.
        _numTarget = new NumericUpDown { Location = new Point(24, 216), Size = new Size(200, 26), Minimum = 0, Maximum = 270, DecimalPlaces = 1, Increment = 0.5M };
        // Shares _numTarget's spot; UpdateFields makes exactly one of the two visible.
        _btnStages = new RoundedButton { Text = "⚙ " + Lang.T("StageParamSet"), Location = new Point(24, 214), Size = new Size(200, 30),
            BaseColor = Color.FromArgb(230, 242, 234), HoverColor = Color.FromArgb(214, 234, 220), TextColor = C_PRIMARY_DK, Radius = 8 };
        _btnStages.Click += (s, e) => EditStages();
        _lblStages = new Label { Location = new Point(24, 250), Size = new Size(432, 36), ForeColor = C_MUTED, Font = new Font(Lang.UIFont, 8.5f), BackColor = Color.Transparent };
        _lblTimer = Cap(Lang.T("TimerMin"), 256, 196);
        // The timer and the rate combo, and their captions, share one position; UpdateFields shows
        // at most one pair.
        _numTimer = new NumericUpDown { Location = new Point(256, 216), Size = new Size(200, 26), Minimum = 1, Maximum = 546 };
        _lblRate = Cap(Lang.T("LossRate"), 256, 196);
        _cmbRate = new ComboBox { Location = new Point(256, 216), Size = new Size(200, 26), DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbRate.Items.AddRange(Protocol.LOSS_RATE_SECS.Select(s => (object)(s + " s")).ToArray());

        // Clamping keeps out-of-range seeds from throwing when SelectedIndex or Value is set: a
        // seed Heat of 5 becomes 3, and −1 becomes 0.
        _cmbHeat.SelectedIndex = Math.Max(0, Math.Min(3, seed.Heat));
        _cmbStop.SelectedIndex = Math.Max(0, Math.Min(2, seed.Stop));
        // A seed of 2705 gives 270.5, which is clamped to 270.
        _numTarget.Value = Math.Max(_numTarget.Minimum, Math.Min(_numTarget.Maximum, seed.TargetX10 / 10m));
        _numTimer.Value = Math.Max(_numTimer.Minimum, Math.Min(_numTimer.Maximum, seed.TimerMin));
        _cmbRate.SelectedIndex = Math.Max(0, Math.Min(_cmbRate.Items.Count - 1, seed.RateIdx));
        // The handlers are attached after the initial values are set, so those assignments don't
        // fire UpdateFields; the constructor's final call applies the layout once.
        _cmbHeat.SelectedIndexChanged += (s, e) => UpdateFields();
        _cmbStop.SelectedIndexChanged += (s, e) => UpdateFields();

        _btnOk = new RoundedButton { Text = Lang.T("DialogOK"), Size = new Size(106, 38), Location = new Point(234, 342),
            BaseColor = C_PRIMARY, HoverColor = C_PRIMARY_DK, TextColor = Color.White, Font = new Font(Lang.UIFont, 10f, FontStyle.Bold), Radius = 10 };
        _btnOk.Click += (s, e) => OnOk();
        _btnCancel = new RoundedButton { Text = Lang.T("DialogCancel"), Size = new Size(106, 38), Location = new Point(350, 342),
            BaseColor = Color.White, HoverColor = Color.FromArgb(240, 244, 241), TextColor = C_TEXT, BorderColor = Color.FromArgb(227, 232, 229), Radius = 10 };
        _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

        Controls.AddRange(new Control[] { head, Cap(Lang.T("MethName"), 24, 74), _txtName, Cap(Lang.T("HeatMode"), 24, 136), _cmbHeat,
            Cap(Lang.T("StopMode"), 256, 136), _cmbStop, _lblTarget, _numTarget, _btnStages, _lblStages, _lblTimer, _numTimer, _lblRate, _cmbRate, _btnOk, _btnCancel });
        // Selecting the seeded name on first show lets typing replace it at once.
        Shown += (s, e) => { _txtName.Focus(); _txtName.SelectAll(); };
        UpdateFields();
    }

    private Label Cap(string text, int x, int y)
        => new Label { Text = text, Font = new Font(Lang.UIFont, 8.5f), ForeColor = C_MUTED, AutoSize = true, Location = new Point(x, y), BackColor = Color.Transparent };

    /// <summary>
    /// As on the realtime page: heat mode 3 swaps the target for the stage button, the timer shows
    /// for stop mode 0 and the loss rate for stop mode 2, neither in heat mode 3.
    /// </summary>
    private void UpdateFields()
    {
        // Example: heat 3 with stop 0 hides the target, timer and rate, and shows the stage button
        // and summary; heat 0 with stop 2 shows the target and rate.
        bool staged = _cmbHeat.SelectedIndex == 3;
        int stop = _cmbStop.SelectedIndex;
        _lblTarget.Text = staged ? Lang.T("StageParamCap") : Lang.T("TargetTempL");
        _numTarget.Visible = !staged;
        _btnStages.Visible = _lblStages.Visible = staged;
        _lblTimer.Visible = _numTimer.Visible = stop == 0 && !staged;
        _lblRate.Visible = _cmbRate.Visible = stop == 2 && !staged;
        _lblStages.Text = StagesText();
    }

    private string StagesText()
    {
        if (_stages == null) return Lang.T("MethStageNoData");
        // For stages {1,1050,…}, {0,…}, {1,1200,…} the list is "105.0","120.0", so the text is the
        // count 2 followed by "105.0→120.0℃"; past three temperatures an ellipsis is added.
        var temps = _stages.Where(s => s != null && s.Length >= 5 && s[0] == 1).Select(s => (s[1] / 10.0).ToString("0.0")).ToList();
        if (temps.Count == 0) return Lang.F("MethStageCount", 0);
        return Lang.F("MethStageCount", temps.Count) + "：" + string.Join("→", temps.Take(3)) + (temps.Count > 3 ? "…" : "") + "℃";
    }

    private void EditStages()
    {
        // The current array goes to the stage editor; Cancel leaves _stages as it was.
        using (var d = new StageHeatForm(_owner, true, _stages))
            if (d.ShowDialog(this) == DialogResult.OK) _stages = d.Stages;
        // Refreshed after either outcome so the summary matches _stages.
        _lblStages.Text = StagesText();
    }

    private void OnOk()
    {
        string name = _txtName.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, Lang.T("MedNameEmpty"), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtName.Focus();
            return;
        }
        MethodName = name;
        // Math.Max turns an unselected combo (−1) into 0.
        Heat = Math.Max(0, _cmbHeat.SelectedIndex);
        Stop = Math.Max(0, _cmbStop.SelectedIndex);
        // Values from hidden controls are still stored; 105.5 becomes 1055 even in staged mode.
        TargetX10 = (int)Math.Round(_numTarget.Value * 10m);
        TimerMin = (int)_numTimer.Value;
        RateIdx = Math.Max(0, _cmbRate.SelectedIndex);
        Stages = _stages;
        // Setting DialogResult gives ShowDialog its result; the method then closes the form.
        DialogResult = DialogResult.OK;
        Close();
    }
}

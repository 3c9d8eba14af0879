/*
 * Drives a three-point scale calibration wizard from a panel. The user starts calibration with two
 * reference weights, confirms each of three measurement steps, then closes. Progress comes from
 * the device: each calibration frame passed to OnCalibData is decoded into a step and a delay
 * percentage, and the flow card, step strip, stability gauge and buttons are redrawn from them.
 * While the page is shown, a 600 ms timer asks the owner for a new frame and samples the owner's
 * last reported weight into a six-slot ring buffer; confirmation is enabled only once the spread
 * in that window is within tolerance or the delay reaches 100%. Button actions call the owner's
 * calibration methods with the Diag callback, which clears the busy state and shows the reply.
 * OnPageEnter starts polling, and hiding the panel stops it.
 */
using Forms = System.Windows.Forms;

namespace MoistureLinkNeo;

/// Clean flow wizard: 0 g → 50 g → 100 g with a real confirmation gate.
public class CalibrationPanel : Forms.Panel
{
    /// <summary>
    /// The owner supplies the port state, the last status sample and the calibration commands, and
    /// the timer and all three button paths go through it.
    /// </summary>
    private readonly MainForm _owner;
    /// <summary>
    /// Created in the constructor with a 600 ms interval. Each tick sends a calibration query,
    /// re-samples the weight gate and flags a lost reply. OnPageEnter starts it and OnPageLeave
    /// stops it.
    /// </summary>
    private Forms.Timer _poll;
    /// <summary>
    /// Guards OnPageEnter so that a second call while the page is already active does not reset the
    /// stability window or send an extra query.
    /// </summary>
    private bool _pollRunning;

    /// <summary>
    /// Fixed-size container for the three cards. Its 540 x 442 size matches the numbers the Resize
    /// handler uses to centre it.
    /// </summary>
    private readonly Forms.Panel _wrap = new() { Size = new System.Drawing.Size(540, 442), BackColor = System.Drawing.Color.Transparent };

    private Forms.Label _lblFlowTitle, _lblStepCount, _lblFlowPct;
    private StepStrip _steps;
    private ProgressStrip _flowBar;
    private int _step = -1;               // -1 idle, 0 waiting, 1..3 measuring, 4 finished

    private Forms.Label _lblStep, _lblHint;
    /// <summary>
    /// Raw delay value from bytes 2..3 of each frame. It stays -1 until the first frame arrives,
    /// and the gauge shows it only when it is 1..100.
    /// </summary>
    private int _delay = -1;              // 0..100 %

    private Forms.Label _lblDelayCap, _lblDelayVal, _lblStableState;
    private ProgressStrip _stableBar;
    /// <summary>
    /// Time of the most recent frame. MinValue means no frame yet, which keeps the timer from
    /// reporting a lost reply before anything has arrived.
    /// </summary>
    private DateTime _lastFrame = DateTime.MinValue;
    /// <summary>
    /// Set on the first frame, so the live diagnostic text is written once rather than on every
    /// frame.
    /// </summary>
    private bool _gotFrame;

    /// Host weight must stay within STABLE_TOL_G over this many samples.
    private const int STABLE_WINDOW = 6;            // samples (≈3.6 s at 600 ms)
    /// <summary>
    /// Largest allowed difference between the highest and lowest sample in the window, in grams.
    /// </summary>
    private const double STABLE_TOL_G = 0.001;     // g
    /// <summary>
    /// Ring buffer of recent host weights. _wIdx is the next slot to write, and _wCount counts
    /// filled slots up to STABLE_WINDOW. Stability is judged only once all six slots hold samples
    /// taken since the last reset.
    /// </summary>
    private readonly double[] _wSamples = new double[STABLE_WINDOW];
    private int _wCount, _wIdx;
    private bool _weightStable;
    /// <summary>
    /// The step the buffer was last filled for; when it differs from _step the buffer is cleared.
    /// int.MinValue matches no step the device sends, so a reset always forces a fresh window.
    /// </summary>
    private int _gateStep = int.MinValue;
    private readonly Forms.ToolTip _stableTip = new();
    /// <summary>
    /// Last tooltip applied to the main button, so that SetToolTip runs only when the text actually
    /// changes.
    /// </summary>
    private string _lastGateTip = "";

    private Forms.Label _lblActACap, _lblActBCap, _lblDiag, _lblNote;
    private Forms.NumericUpDown _numA, _numB;
    private RoundedButton _btnMain, _btnExit;
    private bool _busy;

    /// <summary>
    /// Strip labels, rebuilt on each language change because the last entry is localised.
    /// </summary>
    private static string[] StepLabels() => new[] { "0 g", "50 g", "100 g", Lang.T("CalibDone") };

    public CalibrationPanel(MainForm owner)
    {
        _owner = owner;
        Dock = Forms.DockStyle.Fill;
        BackColor = System.Drawing.Color.FromArgb(238, 241, 239);
        Font = new System.Drawing.Font(Lang.UIFont, 9.5f);

        var primary = MainForm.ThemePrimary;
        var textC = System.Drawing.Color.FromArgb(31, 41, 55);
        var muted = MainForm.ThemeMuted;
        var sub = System.Drawing.Color.FromArgb(68, 80, 74);

        // ---- card: flow ----
        var flowCard = Card(16, 10, 508, 178);
        _lblFlowTitle = new Forms.Label { Text = Lang.T("CalibFlowTitle"), Font = new System.Drawing.Font(Lang.UIFont, 10f, System.Drawing.FontStyle.Bold),
            ForeColor = primary, AutoSize = true, Location = new System.Drawing.Point(18, 8) };
        _lblStepCount = new Forms.Label { Text = "0 / 4", Font = new System.Drawing.Font(Lang.UIFont, 9f, System.Drawing.FontStyle.Bold),
            ForeColor = primary, Location = new System.Drawing.Point(388, 9), Size = new System.Drawing.Size(102, 18),
            TextAlign = System.Drawing.ContentAlignment.MiddleRight };
        _steps = new StepStrip
        {
            Location = new System.Drawing.Point(18, 30), Size = new System.Drawing.Size(472, 62),
            Labels = StepLabels(), ActiveText = Lang.T("CalibStepActive"), CurrentStep = 0
        };
        _lblStep = new Forms.Label { Text = "--", Font = new System.Drawing.Font(Lang.UIFont, 10.5f, System.Drawing.FontStyle.Bold),
            ForeColor = textC, Location = new System.Drawing.Point(18, 94), Size = new System.Drawing.Size(472, 20) };
        _lblHint = new Forms.Label { Text = "", Font = new System.Drawing.Font(Lang.UIFont, 9f), ForeColor = sub,
            Location = new System.Drawing.Point(18, 114), Size = new System.Drawing.Size(472, 38) };

        _flowBar = new ProgressStrip { Location = new System.Drawing.Point(18, 154), Size = new System.Drawing.Size(336, 14), Value = 0, HasData = true };
        _lblFlowPct = new Forms.Label { Text = string.Format(Lang.T("CalibFlowPctFmt"), 0),
            Font = new System.Drawing.Font(Lang.UIFont, 8.5f, System.Drawing.FontStyle.Bold), ForeColor = primary,
            Location = new System.Drawing.Point(360, 152), Size = new System.Drawing.Size(130, 18),
            TextAlign = System.Drawing.ContentAlignment.MiddleRight };
        flowCard.Controls.AddRange(new Forms.Control[] { _lblFlowTitle, _lblStepCount, _steps, _lblStep, _lblHint, _flowBar, _lblFlowPct });

        // ---- card: host stability gate (live) ----
        var delayCard = Card(16, 196, 508, 70);
        _lblDelayCap = new Forms.Label { Text = Lang.T("CalibDelay"), Font = new System.Drawing.Font(Lang.UIFont, 8.5f), ForeColor = muted,
            AutoSize = true, Location = new System.Drawing.Point(18, 10) };
        _lblDelayVal = new Forms.Label { Text = "--", Font = new System.Drawing.Font(Lang.UIFont, 8.5f, System.Drawing.FontStyle.Bold), ForeColor = muted,
            Location = new System.Drawing.Point(418, 10), Size = new System.Drawing.Size(72, 18), TextAlign = System.Drawing.ContentAlignment.MiddleRight };
        _stableBar = new ProgressStrip { Location = new System.Drawing.Point(18, 32), Size = new System.Drawing.Size(472, 16), Value = 0, HasData = false };
        _lblStableState = new Forms.Label { Text = Lang.T("CalibStableIdle"), Font = new System.Drawing.Font(Lang.UIFont, 8f), ForeColor = muted,
            Location = new System.Drawing.Point(18, 52), Size = new System.Drawing.Size(472, 16) };
        delayCard.Controls.AddRange(new Forms.Control[] { _lblDelayCap, _lblDelayVal, _stableBar, _lblStableState });

        // ---- card: numbers + actions ----
        var actCard = Card(16, 274, 508, 160);
        _lblActACap = new Forms.Label { Text = Lang.T("CalibActWeightA"), Font = new System.Drawing.Font(Lang.UIFont, 8.5f), ForeColor = muted,
            AutoSize = true, Location = new System.Drawing.Point(18, 12) };
        // Reference weights (0..500) for the two loaded points. OnMain passes both to CalibStart
        // as integers when the wizard starts.
        _numA = new Forms.NumericUpDown { Minimum = 0, Maximum = 500, Value = 50, DecimalPlaces = 0, Size = new System.Drawing.Size(64, 24),
            Location = new System.Drawing.Point(146, 8), Font = new System.Drawing.Font(Lang.UIFont, 9f) };
        _lblActBCap = new Forms.Label { Text = Lang.T("CalibActWeightB"), Font = new System.Drawing.Font(Lang.UIFont, 8.5f), ForeColor = muted,
            AutoSize = true, Location = new System.Drawing.Point(248, 12) };
        _numB = new Forms.NumericUpDown { Minimum = 0, Maximum = 500, Value = 100, DecimalPlaces = 0, Size = new System.Drawing.Size(64, 24),
            Location = new System.Drawing.Point(374, 8), Font = new System.Drawing.Font(Lang.UIFont, 9f) };

        _btnMain = new RoundedButton
        {
            Text = Lang.T("CalibStart"), Size = new System.Drawing.Size(200, 38), Location = new System.Drawing.Point(18, 40),
            BaseColor = primary, HoverColor = System.Drawing.Color.FromArgb(20, 107, 49),
            TextColor = System.Drawing.Color.White, BorderColor = System.Drawing.Color.Transparent,
            Font = new System.Drawing.Font(Lang.UIFont, 10.5f, System.Drawing.FontStyle.Bold), Radius = 10
        };
        _btnMain.Click += (s, e) => OnMain();
        // Swaps the fill colour whenever the enabled state flips, so a disabled main button looks
        // greyed out; Invalidate repaints it with the new colour.
        _btnMain.EnabledChanged += (s, e) =>
        {
            _btnMain.BaseColor = _btnMain.Enabled ? primary : System.Drawing.Color.FromArgb(196, 208, 200);
            _btnMain.Invalidate();
        };
        _btnExit = new RoundedButton
        {
            Text = Lang.T("CalibCancel"), Size = new System.Drawing.Size(120, 38), Location = new System.Drawing.Point(228, 40),
            BaseColor = System.Drawing.Color.FromArgb(238, 241, 239), HoverColor = System.Drawing.Color.FromArgb(226, 233, 228),
            TextColor = sub, BorderColor = System.Drawing.Color.Transparent, Font = new System.Drawing.Font(Lang.UIFont, 9.5f), Radius = 10
        };
        _btnExit.Click += (s, e) => OnExit();
        _btnExit.EnabledChanged += (s, e) =>
        {
            _btnExit.TextColor = _btnExit.Enabled ? sub : System.Drawing.Color.FromArgb(168, 178, 172);
            _btnExit.Invalidate();
        };

        _lblDiag = new Forms.Label { Text = Lang.T("CalibNoReply"), Font = new System.Drawing.Font(Lang.UIFont, 8.5f), ForeColor = sub,
            Location = new System.Drawing.Point(18, 84), Size = new System.Drawing.Size(472, 36) };
        _lblNote = new Forms.Label { Text = Lang.T("CalibNote"), Font = new System.Drawing.Font(Lang.UIFont, 8f), ForeColor = muted,
            Location = new System.Drawing.Point(18, 122), Size = new System.Drawing.Size(472, 32) };
        actCard.Controls.AddRange(new Forms.Control[] { _lblActACap, _numA, _lblActBCap, _numB, _btnMain, _btnExit, _lblDiag, _lblNote });

        _wrap.Controls.AddRange(new Forms.Control[] { flowCard, delayCard, actCard });
        Controls.Add(_wrap);
        // Centres the fixed-size wrapper. For example, an 800 x 500 panel gives x = 130 and y =
        // 29; a panel smaller than 540 x 442 pins the wrapper to the top-left corner.
        Resize += (s, e) =>
        {
            int x = Math.Max(0, (Width - 540) / 2);
            int y = Math.Max(0, (Height - 442) / 2);
            _wrap.Location = new System.Drawing.Point(x, y);
        };

        _poll = new Forms.Timer { Interval = 600 };
        _poll.Tick += (s2, e2) =>
        {
            _owner.SendCalibQuery();
            RefreshGate();
            // A last frame older than 2.5 s, about four missed 600 ms ticks, shows the no-reply
            // warning on every tick while it stays stale.
            if (_lastFrame != DateTime.MinValue && (DateTime.Now - _lastFrame).TotalSeconds > 2.5)
                SetDiag(Lang.T("CalibNoReply"), true);
        };
        // Stops polling as soon as the panel is hidden, so queries are not sent for a page that is
        // off screen.
        VisibleChanged += (s, e) => { if (!Visible) OnPageLeave(); };
        // Paints the initial idle state. Step -1 is clamped to 0, so the strip shows nothing
        // active, along with 0 / 4 and 0%.
        UpdateFlow(); UpdateStepText(); UpdateStableState(); UpdateMainButton(_step);
        _stableTip.SetToolTip(_stableBar, Lang.T("CalibStableNoData"));
        _stableTip.SetToolTip(_lblStableState, Lang.T("CalibStableNoData"));
    }

    /// <summary>
    /// Builds a white rounded card at the given position; each card's children are placed in
    /// coordinates relative to it.
    /// </summary>
    private RoundedPanel Card(int x, int y, int w, int h) => new()
    {
        Size = new System.Drawing.Size(w, h), Location = new System.Drawing.Point(x, y),
        FillColor = System.Drawing.Color.White, BorderColor = System.Drawing.Color.FromArgb(227, 232, 229), Radius = 12
    };

    /// <summary>
    /// Starts live polling. It resets the weight window, queries at once instead of waiting 600 ms
    /// for the first tick, then applies the gate to the buttons.
    /// </summary>
    public void OnPageEnter()
    {
        if (_pollRunning) return;
        _pollRunning = true;
        ResetStability();
        _owner.SendCalibQuery();
        _poll.Start();
        RefreshGate();
    }
    /// <summary>
    /// Clearing _pollRunning lets the next OnPageEnter restart the timer and reset the weight
    /// window.
    /// </summary>
    public void OnPageLeave() { _pollRunning = false; _poll?.Stop(); }

    public void RefreshLang()
    {
        _lblFlowTitle.Text = Lang.T("CalibFlowTitle");
        _steps.Labels = StepLabels(); _steps.ActiveText = Lang.T("CalibStepActive"); _steps.Invalidate();
        _lblDelayCap.Text = Lang.T("CalibDelay");
        _lblActACap.Text = Lang.T("CalibActWeightA"); _lblActBCap.Text = Lang.T("CalibActWeightB");
        _btnExit.Text = Lang.T("CalibCancel");
        _lblNote.Text = Lang.T("CalibNote");
        _stableTip.SetToolTip(_stableBar, Lang.T("CalibStableNoData"));
        _stableTip.SetToolTip(_lblStableState, Lang.T("CalibStableNoData"));
        // Clearing the cached tip makes the next RefreshGate re-set the main button's tooltip in
        // the new language whenever that tip is non-empty.
        _lastGateTip = "";
        UpdateFlow(); UpdateStepText(); UpdateStableState(); UpdateMainButton(_step);
    }

    private void UpdateFlow()
    {
        // Clamping into 0..4 makes -1 show as 0 and keeps an out-of-range frame value inside the
        // strip. For example, step 3 gives "3 / 4" and 75%.
        int displayStep = Math.Max(0, Math.Min(4, _step));
        _steps.CurrentStep = displayStep; _steps.Invalidate();
        _lblStepCount.Text = displayStep + " / 4";   // never "5 / 4"
        int pct = displayStep * 25;                  // 4 progress stages → 25/50/75/100%
        _flowBar.Value = pct; _flowBar.HasData = true; _flowBar.Invalidate();
        _lblFlowPct.Text = string.Format(Lang.T("CalibFlowPctFmt"), pct);
    }
    private void UpdateStepText()
    {
        // Five entries indexed by the clamped step: index 0 for idle or waiting, 1..3 for the
        // measuring steps, and 4 for finished.
        var labels = new[] { Lang.T("CalibStepWait"), Lang.T("CalibStepZero"), Lang.T("CalibStepA"), Lang.T("CalibStepB"), Lang.T("CalibDone") };
        var hints = new[] { Lang.T("CalibHintStart"), Lang.T("CalibHintZero"), Lang.T("CalibHintA"), Lang.T("CalibHintB"), Lang.T("CalibHintDone") };
        int s = Math.Max(0, Math.Min(4, _step));
        _lblStep.Text = string.Format(Lang.T("CalibStepFmt"), s, labels[s]);
        _lblHint.Text = hints[s];
    }

    // ---------------- host weight gate ----------------

    private void ResetStability()
    {
        // Called when polling starts. Clearing the count means six new samples are needed before a
        // confirm is allowed.
        _wCount = 0; _wIdx = 0; _weightStable = false; _gateStep = int.MinValue; // force new-step reset
    }

    /// True only while the three confirm phases (0/50/100 g) are active.
    private bool IsConfirmStep => _step >= 1 && _step <= 3;
    /// True when not busy and the host weight is stable.
    private bool CanConfirm => !_busy && _weightStable;

    /// <summary>
    /// Adds one weight sample per call and recomputes _weightStable. It is called once per timer
    /// tick through RefreshGate, so a full six-slot window spans about 3.6 s.
    /// </summary>
    private void SampleWeight()
    {
        if (_step != _gateStep)
        {
            _gateStep = _step; _wCount = 0; _wIdx = 0; _weightStable = false;
        }

        // Outside the confirm phases the gate stays open and tracking stays off.
        if (!IsConfirmStep) { _weightStable = false; return; }

        // Once the calibration delay reaches 100%, the host check is skipped
        // and confirmation is allowed rather than blocking the wizard.
        if (_delay >= 100) { _wCount = 0; _weightStable = true; return; }

        // Uses the owner's most recent status. With no status the window restarts, so any gap in
        // status data requires six fresh samples.
        var st = _owner.LastStatus;
        if (st == null) { _wCount = 0; _weightStable = false; return; }
        _wSamples[_wIdx] = st.CurWeight;
        // After writing slot 5 the index wraps to 0, so the next sample overwrites the oldest one.
        _wIdx = (_wIdx + 1) % STABLE_WINDOW;
        if (_wCount < STABLE_WINDOW) _wCount++;
        if (_wCount < STABLE_WINDOW) { _weightStable = false; return; }

        // Checks the spread. Six samples between 49.9995 g and 50.0000 g differ by 0.0005 g and
        // pass. A single 50.01 g reading fails the window until six newer samples have pushed it
        // out.
        double lo = double.MaxValue, hi = double.MinValue;
        for (int i = 0; i < STABLE_WINDOW; i++)
        {
            if (_wSamples[i] < lo) lo = _wSamples[i];
            if (_wSamples[i] > hi) hi = _wSamples[i];
        }
        _weightStable = (hi - lo) <= STABLE_TOL_G;
    }

    /// <summary>
    /// Takes a weight sample and updates the gauge text. It sets the main button only during a
    /// confirm step while no command is pending, and leaves it to SetBusy or UpdateMainButton
    /// otherwise.
    /// </summary>
    private void RefreshGate()
    {
        SampleWeight();
        UpdateStableState();
        if (IsConfirmStep && !_busy) _btnMain.Enabled = CanConfirm;
        // The tooltip explains why confirm is held back; an empty string clears it.
        string tip = IsConfirmStep && !_weightStable ? Lang.T("CalibStableWaiting") : "";
        if (tip != _lastGateTip)
        {
            _stableTip.SetToolTip(_btnMain, tip);
            _lastGateTip = tip;
        }
    }

    /// <summary>
    /// The gauge shows the delay only during a confirm step with a delay of 1..100. A delay of 0 or
    /// 150, for example, shows a dashed bar and "--". The status label picks the idle, ready or
    /// waiting text and highlights only the ready case.
    /// </summary>
    private void UpdateStableState()
    {
        bool stepActive = IsConfirmStep;
        if (!stepActive || _delay <= 0 || _delay > 100)
        {
            _stableBar.HasData = false; _stableBar.Value = 0;
            _lblDelayVal.Text = "--";
        }
        else
        {
            _stableBar.HasData = true; _stableBar.Value = _delay;
            _lblDelayVal.Text = _delay + "%";
        }
        _stableBar.Invalidate();
        _lblStableState.Text = !stepActive ? Lang.T("CalibStableIdle")
            : _weightStable ? Lang.T("CalibStableReady") : Lang.T("CalibStableWaiting");
        _lblStableState.ForeColor = stepActive && _weightStable ? MainForm.ThemePrimary : MainForm.ThemeMuted;
    }

    /// <summary>
    /// The action depends on the step. A step of -1 or 0 starts calibration with the two reference
    /// weights, 1..3 confirms the current step once the weight is stable, and 4 exits. Each path
    /// sets busy before calling the owner and relies on Diag to clear it.
    /// </summary>
    private void OnMain()
    {
        if (!_owner.PortConnected)
        {
            Forms.MessageBox.Show(this, Lang.T("CalibNeedConnect"), Lang.T("CalibTitle"));
            return;
        }
        if (_busy) return;
        switch (_step)
        {
            case -1: case 0:
                SetBusy(true); SetDiag(Lang.T("CalibWorking"), false);
                _owner.CalibStart((int)_numA.Value, (int)_numB.Value, Diag);
                break;
            case 1: case 2: case 3:
                // This check catches a click that lands before the timer has disabled the button.
                // No command is sent, and busy stays off.
                if (!_weightStable) { SetDiag(Lang.T("CalibStableWaiting"), true); break; }
                SetBusy(true); SetDiag(Lang.T("CalibWorking"), false);
                _owner.CalibConfirm(_step, Diag);
                break;
            case 4:
                SetBusy(true); SetDiag(Lang.T("CalibWorking"), false);
                _owner.CalibExit(Diag);
                break;
        }
    }

    /// <summary>
    /// Cancel sends the same exit command as the final close. It is ignored while disconnected or
    /// while a reply is awaited.
    /// </summary>
    private void OnExit()
    {
        if (!_owner.PortConnected || _busy) return;
        SetBusy(true); SetDiag(Lang.T("CalibWorking"), false);
        _owner.CalibExit(Diag);
    }

    /// <summary>
    /// Completion callback handed to the owner's calibration calls. When invoked, it clears busy
    /// and shows the reply, in the warning colour when ok is false.
    /// </summary>
    private void Diag(string text, bool ok) { SetBusy(false); SetDiag(text, !ok); }

    /// <summary>
    /// The main button needs no pending command, a connection and, on a confirm step, a stable
    /// weight. Cancel needs no pending command, a connection and a step of 1..3.
    /// </summary>
    private void SetBusy(bool b) { _busy = b; _btnMain.Enabled = !b && _owner.PortConnected && (!IsConfirmStep || _weightStable); _btnExit.Enabled = !b && _owner.PortConnected && _step >= 1 && _step <= 3; }

    private void SetDiag(string text, bool warn)
    {
        _lblDiag.Text = text;
        _lblDiag.ForeColor = warn ? System.Drawing.Color.FromArgb(180, 84, 9) : System.Drawing.Color.FromArgb(68, 80, 74);
    }

    /// <summary>
    /// Sets the main button's caption for the step. While disconnected the button stays enabled, so
    /// a click reaches OnMain and shows the connect prompt.
    /// </summary>
    private void UpdateMainButton(int step)
    {
        if (!_owner.PortConnected) { _btnMain.Text = Lang.T("CalibStart"); _btnMain.Enabled = true; _btnExit.Enabled = false; return; }
        switch (step)
        {
            case -1: case 0:
                _btnMain.Text = Lang.T("CalibStart"); _btnMain.Enabled = !_busy; _btnExit.Enabled = false;
                break;
            case 4:
                _btnMain.Text = Lang.T("CalibClose"); _btnMain.Enabled = !_busy; _btnExit.Enabled = false;
                break;
            default:
                _btnMain.Text = Lang.T("CalibConfirm"); _btnMain.Enabled = !_busy && _weightStable; _btnExit.Enabled = !_busy;
                break;
        }
    }

    /// <summary>
    /// Handles a calibration frame of at least four bytes. The step is in bytes 0..1 and the delay
    /// in bytes 2..3, both little-endian unsigned 16-bit, and every display is updated from the new
    /// values.
    /// </summary>
    public void OnCalibData(byte[] d)
    {
        if (d == null || d.Length < 4) return;
        _lastFrame = DateTime.Now;
        if (!_gotFrame) { _gotFrame = true; SetDiag(Lang.T("CalibLive"), false); }
        int step = U16(d, 0), delay = U16(d, 2);
        _step = step; _delay = delay;
        // A new step must be re-stabilised before confirming.
        if (step != _gateStep)
        {
            // Setting _gateStep here means SampleWeight will not clear the window a second time
            // for the same step.
            _gateStep = step; _wCount = 0; _wIdx = 0; _weightStable = false;
        }
        UpdateFlow(); UpdateStepText(); UpdateStableState(); UpdateMainButton(step);
    }
    /// <summary>
    /// Reads a little-endian value: bytes 0x03, 0x00 give 3, and 0x64, 0x00 give 100. It returns 0
    /// when the second byte lies past the end.
    /// </summary>
    private static int U16(byte[] b, int off) => off + 1 < b.Length ? b[off] | (b[off + 1] << 8) : 0;

    // ---------------- step strip (done / active / upcoming with checkmark) ----------------

    private sealed class StepStrip : Forms.Control
    {
        /// <summary>
        /// Default labels, which the panel replaces with StepLabels; the strip draws one circle per
        /// entry.
        /// </summary>
        public string[] Labels = { "0 g", "50 g", "100 g", "Done" };
        public int CurrentStep;        // 0 = nothing active, 1..3 active, 4 = finished
        public string ActiveText = "";

        public StepStrip()
        {
            SetStyle(Forms.ControlStyles.AllPaintingInWmPaint | Forms.ControlStyles.OptimizedDoubleBuffer
                   | Forms.ControlStyles.UserPaint | Forms.ControlStyles.ResizeRedraw | Forms.ControlStyles.SupportsTransparentBackColor, true);
            BackColor = System.Drawing.Color.Transparent;
        }

        /// <summary>
        /// Counts the circles already passed. CurrentStep 2 gives 1 done and 3 gives 2 done, while
        /// 0 and 1 give none; 4 or more marks all four.
        /// </summary>
        private int DoneCount => CurrentStep < 4 ? Math.Max(0, CurrentStep - 1) : 4;
        /// <summary>
        /// Index of the circle being measured: steps 1..3 map to 0..2, and anything else maps to
        /// -1.
        /// </summary>
        private int ActiveIdx => (CurrentStep >= 1 && CurrentStep <= 3) ? CurrentStep - 1 : -1;

        private static readonly System.Drawing.Color Done = System.Drawing.Color.FromArgb(25, 127, 59);
        private static readonly System.Drawing.Color Todo = System.Drawing.Color.FromArgb(201, 212, 205);
        private static readonly System.Drawing.Color Muted = System.Drawing.Color.FromArgb(138, 148, 143);

        protected override void OnPaint(Forms.PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            int n = Labels.Length;
            // Circle centres are spread evenly, with half a slot of margin at each side. With 4
            // labels and a width of 472, the margin is 59 and the centres fall at 59, 177, 295 and
            // 413.
            float margin = this.Width / (2f * n);
            float r = 10f;   // circle radius
            // cx0 is the vertical centre of every circle and of the connector line, 16 px from the
            // top.
            float cx0 = 16f;

            float[] cx = new float[n];
            for (int i = 0; i < n; i++) cx[i] = margin + i * (this.Width - 2 * margin) / (n - 1);

            // connector line: done-segments green, remaining grey
            using (var penDone = new System.Drawing.Pen(Done, 3f))
            using (var penTodo = new System.Drawing.Pen(Todo, 3f))
            {
                // Each segment starts and ends r+2 px away from the circle centres, so lines stop
                // short of the circle edges. Segment i is green once circle i is done.
                for (int i = 0; i < n - 1; i++)
                    g.DrawLine(i < DoneCount ? penDone : penTodo, cx[i] + r + 2, cx0, cx[i + 1] - r - 2, cx0);
            }

            using var fNorm = new System.Drawing.Font(Lang.UIFont, 8.5f);
            using var fBold = new System.Drawing.Font(Lang.UIFont, 8.5f, System.Drawing.FontStyle.Bold);
            using var fNum = new System.Drawing.Font(Lang.UIFont, 8f, System.Drawing.FontStyle.Bold);
            using var fTiny = new System.Drawing.Font(Lang.UIFont, 7.5f);
            using var sf = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };

            for (int i = 0; i < n; i++)
            {
                bool isDone = i < DoneCount || CurrentStep >= 4;
                bool isActive = i == ActiveIdx;
                float x = cx[i];
                // Bounding square of the circle, 20 px across, centred on x and cx0.
                var box = new System.Drawing.RectangleF(x - r, cx0 - r, 2 * r, 2 * r);

                if (isDone)
                {
                    using (var brush = new System.Drawing.SolidBrush(Done)) g.FillEllipse(brush, box);
                    // The white check mark is a two-segment polyline inside the filled circle.
                    using (var check = new System.Drawing.Pen(System.Drawing.Color.White, 2.2f))
                        g.DrawLines(check, new[] { new System.Drawing.PointF(x - 4.5f, cx0), new System.Drawing.PointF(x - 1f, cx0 + 3.5f), new System.Drawing.PointF(x + 5f, cx0 - 4f) });
                }
                else if (isActive)
                {
                    // The active circle gets a pale halo 4 px wider on each side, a white centre,
                    // a green ring and a small green dot.
                    using (var halo = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(221, 230, 242, 234)))
                        g.FillEllipse(halo, System.Drawing.RectangleF.Inflate(box, 4, 4));
                    using (var bg = new System.Drawing.SolidBrush(System.Drawing.Color.White)) g.FillEllipse(bg, box);
                    using (var ring = new System.Drawing.Pen(Done, 3f)) g.DrawEllipse(ring, box);
                    using (var dot = new System.Drawing.SolidBrush(Done))
                        g.FillEllipse(dot, new System.Drawing.RectangleF(x - 3.5f, cx0 - 3.5f, 7, 7));
                }
                else
                {
                    // An upcoming circle is white with a grey ring and its 1-based number in the
                    // middle.
                    using (var bg = new System.Drawing.SolidBrush(System.Drawing.Color.White)) g.FillEllipse(bg, box);
                    using (var ring = new System.Drawing.Pen(Todo, 2f)) g.DrawEllipse(ring, box);
                    using (var dot = new System.Drawing.SolidBrush(Muted))
                        g.DrawString((i + 1).ToString(), fNum, dot, box, sf);
                }

                // label below
                using (var b = new System.Drawing.SolidBrush(isDone || isActive ? Done : Muted))
                    g.DrawString(Labels[i], isDone || isActive ? fBold : fNorm, b, new System.Drawing.RectangleF(x - 52, 31, 104, 18), sf);

                // Only the active circle gets the ActiveText caption, drawn below its label at y
                // 47.
                if (isActive && !string.IsNullOrEmpty(ActiveText))
                {
                    using var b = new System.Drawing.SolidBrush(Muted);
                    g.DrawString(ActiveText, fTiny, b, new System.Drawing.RectangleF(x - 52, 47, 104, 14), sf);
                }
            }
        }
    }

    /// Rounded flat bar used for both the flow percentage and the stability gauge.
    private sealed class ProgressStrip : Forms.Control
    {
        private static readonly System.Drawing.Color Track = System.Drawing.Color.FromArgb(231, 236, 233);
        private static readonly System.Drawing.Color Fill = System.Drawing.Color.FromArgb(25, 127, 59);
        public int Value;
        public bool HasData = true;   // false = disabled (show dashed line)

        public ProgressStrip()
        {
            SetStyle(Forms.ControlStyles.AllPaintingInWmPaint | Forms.ControlStyles.OptimizedDoubleBuffer
                   | Forms.ControlStyles.UserPaint | Forms.ControlStyles.ResizeRedraw | Forms.ControlStyles.SupportsTransparentBackColor, true);
            BackColor = System.Drawing.Color.Transparent;
        }

        protected override void OnPaint(Forms.PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The rectangle ends one pixel short of the width and height, so the rounded shape
            // fits inside the control.
            var r = new System.Drawing.Rectangle(0, 0, Width - 1, Height - 1);
            // The corner radius is at most 7 and at most half the height; a 14 px bar gets 7.
            int rad = Math.Min(7, Height / 2);
            using (var path = RoundedPanelEx.MakePath(r, rad))
            using (var back = new System.Drawing.SolidBrush(Track))
                g.FillPath(back, path);

            // With data and a Value of 0, only the empty track shows. When HasData is false, a
            // dashed midline is drawn instead of a fill.
            if (HasData && Value > 0)
            {
                // The fill width is the clamped percentage of the track, but never less than two
                // radii, so the rounded ends still fit. At width 473, a Value of 50 gives 236 px,
                // while a Value of 1 gives 4 px, which is raised to 14.
                int w = Math.Max(rad * 2, (int)((Width - 1) * Math.Max(0, Math.Min(100, Value)) / 100.0));
                using var path = RoundedPanelEx.MakePath(new System.Drawing.Rectangle(0, 0, w, Height - 1), Math.Min(rad, w / 2));
                using var fill = new System.Drawing.SolidBrush(Fill);
                g.FillPath(fill, path);
            }
            else if (!HasData)
            {
                using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(184, 196, 189), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                g.DrawLine(pen, 2, Height / 2, Width - 3, Height / 2);
            }
        }
    }
}

/*
 * Main window of the moisture analyser terminal. This part holds the shared state and starts the
 * app. It also runs a simulated test when no instrument is attached. The constructor installs
 * logging and exception handlers and sizes the window. It then loads config and the saved device
 * list before BuildUi creates the controls, and starts a 500 ms timer that drives PollDevice and a
 * 1200 ms timer that drives UpdateCommState. Demo mode seeds the sensor and stage fields and ticks
 * every 400 ms. Each DemoTick builds a synthetic DeviceStatus and hands it to ApplyStatus.
 * StopDemo puts those fields back to their unknown values and blanks the readout cards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Linq;

namespace MoistureLinkNeo
{
    // 主窗体：连接、状态、控制、历史、曲线
    public partial class MainForm : Form
    {
        /// <summary>
        /// Created on first read of F_CAP / F_CAP2 and then cached in static fields shared by all
        /// instances.
        /// </summary>
        private static Font _fCap;
        private static Font _fCap2;
        /// <summary>
        /// Volatile, so a thread reading the active device sees the latest assignment.
        /// </summary>
        private volatile DeviceContext _active;
        private static Font F_CAP { get { return _fCap ?? (_fCap = new Font(Lang.UIFont, 8.5f)); } }
        private static Font F_CAP2 { get { return _fCap2 ?? (_fCap2 = new Font(Lang.UIFont, 9.5f, FontStyle.Bold)); } }

        public const string AppVersion = "3.12.2";
        public const string AppCode = "SELRELIN_MoistureLink";
        public const string AppNameCN = "维科美拓水分测定仪操作终端";

        private SerialPort _port;
        private bool _connected;

        // 对外只读色访问器
        public static Color ThemePrimary { get { return C_PRIMARY; } }
        public static Color ThemeMuted { get { return C_MUTED; } }

        // —— 现代 GUI 组件 ——
        private Panel _sidebar;
        private Panel _pageReal, _pageHist;  // 右侧分页
        private Label _lblPageTitle;
        private ComboBox _cmbPort;
        private RoundedButton _btnConnect, _btnRefresh;
        private ComboBox _cmbDevice;
        private Label _lblDeviceCap;
        private RoundedPanel devCard;
        private ListBox _lstDev;
        private TextBox _txtDevAlias;
        private RoundedButton _btnDevAdd, _btnDevDrop, _btnDevRename, _btnDevSwitch;
        private RoundedButton _btnDevRemove, _btnDevDisconnect;
        private Label _lblDevHint;
        private readonly List<DeviceContext> _devices = new List<DeviceContext>();
        private Label _lblComm, _lblPort;
        private Panel _ledComm, _ledTest;

        // 主导航与分页
        private Panel _navReal, _navHist, _navCalib, _navMeth, _navSet;
        private Panel _pageSet, _pageCalib, _pageMeth;

        // 标定面板
        private CalibrationPanel _calibPanel;
        private byte[] _qrData;

        // 设置页控件
        private ComboBox _cmbLang;        // 界面语言
        private CheckBox _chkStartFull;   // 启动自动全屏
        private RoundedButton _btnFull2;  // 设置页全屏切换
        private int _curPage;
        private bool _startFull;

        // 用户 + 授权卡
        private Label _lblUser;
        private TextBox _txtUser;
        private string _userName = "Admin";
        private int _deviceUser = -1;

        /// <summary>
        /// Name written into every log entry. With _deviceUser negative (default -1) it is the
        /// typed user name; otherwise it is the localized "DevUser" text plus the number, e.g. 3
        /// gives "&lt;DevUser&gt; 3".
        /// </summary>
        public string Actor { get { return (_deviceUser < 0) ? _userName : (Lang.T("DevUser") + " " + _deviceUser); } }

        private RoundedPanel userCard, licCard;
        private Label _lblLicStat, _lblLicMc, _lblLicMcCap;
        private RoundedButton _btnLic;

        // 读数卡
        private RoundedPanel heroWC;
        private RoundedPanel cardTemp, cardWeight, cardStart, cardEnd, cardRun, cardTarget, cardChart;
        private RoundedPanel ctrlCard, setCard, infoCard;
        private Label heroWCVal, heroWCUnit;
        private bool _heroAdjDone;
        private Label cardTempVal, cardWeightVal;
        private Label cardTempSub, cardWeightSub;
        private Label cardStartVal, cardEndVal, cardRunVal, cardTargetVal, cardTargetSub;
        private Pill pillState;

        private RoundedButton _btnSaveData;
        private RoundedButton _btnStart, _btnTare, _btnStop;
        private ComboBox _cmbHeat, _cmbStop, _cmbRate;
        private NumericUpDown _numTarget, _numTimer;
        private Label _lblHeatModeVal, _lblStopModeVal, _lblSampleVal, _lblStageVal, _lblHintVal;
        private Label _lblStageInfo, _lblStageInfo2;
        private Label _lblTimer, _lblRate, _lblTarget, _lblAuto, _lblStageBrief;
        private bool _applyingRemote;       // 代码改选下拉时屏蔽 SelectedIndexChanged → 写设备死循环
        /// <summary>
        /// Paired with _applyingRemote; GuardActive clears both after 5 seconds.
        /// </summary>
        private bool _suppressApply;
        private Label _lblCurMethod;
        private string _appliedMethodName = "";
        private System.DateTime _lastApply = System.DateTime.MinValue;
        private const int METHOD_HOLD_SEC = 120;
        private System.DateTime _methodHoldUntil = System.DateTime.MinValue;    // 方法守门期截止
        /// <summary>
        /// Stays false until _methodHoldUntil is moved forward, because it starts at
        /// DateTime.MinValue.
        /// </summary>
        private bool MethodHeld { get { return DateTime.Now < _methodHoldUntil; } }
        /// <summary>
        /// Stamps the moment a guard flag is raised, so GuardActive's 5-second timeout counts from
        /// here.
        /// </summary>
        private void GuardEnter() { _guardSince = DateTime.Now; }
        private DateTime _guardSince = DateTime.MinValue;   // 自愈守卫：进入时刻
        /// <summary>
        /// Returns false when neither flag is set. Returns true while a flag is set and under 5 s
        /// have passed since GuardEnter. Past 5 s it clears both flags, logs the reset and returns
        /// false, so a stuck flag cannot swallow user edits. A flag raised without GuardEnter is
        /// measured from MinValue and is reset on the first check.
        /// </summary>
        private bool GuardActive()
        {
            if (!_applyingRemote && !_suppressApply) return false;
            if ((DateTime.Now - _guardSince).TotalSeconds > 5)
            {
                _applyingRemote = false; _suppressApply = false;
                Logger.Log("通讯", Actor, "参数守卫自愈", "程序化改选未正常收尾，已自动复位（避免吞掉用户修改）");
                return false;
            }
            return true;
        }

        private System.Windows.Forms.ToolTip _tipCurMethod;
        // 方法编辑页：网格/搜索/分页/选择
        private RoundedPanel _methGridCard;
        private TextBox _txtMethSearch;
        private DataGridView _gridMeth;
        private RoundedButton _btnApplyMeth, _btnDelMeth, _btnNewMeth, _btnRenameMeth, _btnCopyMeth;
        private RoundedButton _btnPrevMeth, _btnNextMeth, _btnSelPageMeth, _btnSelAllMeth;
        private Label _lblMethHint, _lblMethPage;
        private int _methPage = 0;
        /// <summary>
        /// Rows per page in the method grid; _methPage counts pages from zero.
        /// </summary>
        private const int MethPageSize = 8;
        private bool _methGridLoading;
        private readonly List<TestMethod> _methods = new List<TestMethod>();
        private List<int> _methViewIdx = new List<int>();
        private List<int> _methFiltered = new List<int>();
        private readonly HashSet<int> _methChecked = new HashSet<int>();

        private bool _rateIsIndex;
        private volatile bool _ratePending;
        private int _rateRetry;
        private int _deviceLossRate = -1;
        private int _lastWrittenRate = -1;
        private System.DateTime _lastRatePick = System.DateTime.MinValue;
        private System.DateTime _lastUserPick = System.DateTime.MinValue;
        private volatile int _ratePendingIdx = -1;
        private int _lastWriteIdx = -1;
        private System.DateTime _rateWriteAt = System.DateTime.MinValue;
        private bool _stageReadBusy;

        /// <summary>
        /// Ten stage rows of five ints each. DemoTick reads column 1 as the target temperature in
        /// tenths of a degree, so 1050 means 105.0 ℃.
        /// </summary>
        private int[,] _stageCache = new int[10, 5];
        /// <summary>
        /// Marks which rows of _stageCache hold data; DemoTick reads a row only when its flag is
        /// set.
        /// </summary>
        private bool[] _stageRowLoaded = new bool[10];

        /// <summary>
        /// Created unsignaled; paired with _qrAddr, where -1 means no address.
        /// </summary>
        private readonly ManualResetEvent _qrAck = new ManualResetEvent(false);
        private volatile int _qrAddr = -1;

        /// <summary>
        /// -1 means unknown. StartDemo sets 2 and 6000 and StopDemo restores -1.
        /// </summary>
        private int _sensorResol = -1;
        private int _sensorRange = -1;

        private DateTime _lastRx = DateTime.MinValue;

        private List<byte> _rxBuf = new List<byte>();
        private bool _busy;
        private volatile bool _settingsBusy;
        private bool _settingsDirty;

        private volatile PendingWrite _pw;
        private volatile bool _stageAllBusy;
        private bool _layoutBusy;
        private int _txFailCount;
        private int _reconnFailCount;
        private volatile bool _linkLost;
        private System.Windows.Forms.Timer _reconnTimer;
        private DateTime _lastTxFailLog = DateTime.MinValue;

        private List<HistoryRecord> _history = new List<HistoryRecord>();
        private int _histStartIndex = 1;
        /// <summary>
        /// Records per history page; _histStartIndex starts at 1.
        /// </summary>
        private const int HistPageSize = 10;
        private Dictionary<int, int> _histRows = new Dictionary<int, int>();
        private Dictionary<int, HistoryRecord> _histRecs = new Dictionary<int, HistoryRecord>();
        private volatile bool _readingHistory;
        private int _histFramesLogged, _histLatestIdx, _histRetryLeft;
        private System.Windows.Forms.Timer _histRetryTimer;
        private NumericUpDown _numHistIndex;
        private RoundedButton _btnHistRead, _btnPrev, _btnNext, _btnExport;
        private DataGridView _grid;
        private Label _lblHistIdx, _lblHistCount;
        private TrendChart _chart;
        private List<LiveSample> _live = new List<LiveSample>();
        private RoundedButton _btnHistLatest;

        private System.Windows.Forms.Timer _poll;
        private int _pollTick, _calibFramesLogged;
        private bool _demo;
        private int _demoCalibStep, _demoCalibDelay;
        private System.Windows.Forms.Timer _demoTimer;
        private int _demoT;
        /// <summary>
        /// Demo start weight in grams; DemoTick derives the current weight from it.
        /// </summary>
        private double _demoW0 = 4.5;
        private bool _cfgDemo;
        private CheckBox _chkDemo;
        private Label _lblDemoHint;
        private bool _devSwitching;
        private RoundedPanel demoCard;
        private Label _lblDemoBadge;
        private RoundedButton _btnFull;
        private bool _fullscreen;
        private Rectangle _restoreBounds;
        private bool _prevRunning;
        private DeviceStatus _lastStatus;
        private bool _prevSignConflict;
        private bool _endHealed;
        private DeviceStatus _finalStatus;
        private RoundedButton _btnExportLive;
        private RoundedButton _btnStyle, _btnShot, _btnReport;
        private RoundedButton _btnSaveExcel, _btnSaveMethReal, _btnStage;

        private RoundedPanel langCard, dispCard, aboutCard, updCard;
        private int _instRatioSel = -1, _instWeightSel = -1;
        private readonly ToolTip _wtip = new ToolTip();
        private int _tipRaw = int.MinValue;
        private RoundedButton _btnLog, _btnUpd, _btnUpLog;
        private volatile bool _logUpBusy;
        private Label _lblAbout1, _lblAbout2, _lblAbout3, _lblAbout4, _lblAbout5, _lblUpd;
        private bool _updShowingVer = true;
        private bool _updBusy;
        private System.Windows.Forms.Timer _updTimer;
        private string _cfgUpdate = "", _cfgChartVis = "1,1,1,1";
        private string _cfgDevPorts = "", _cfgDevLast = "";
        private readonly Dictionary<string, string> _cfgDevAlias = new Dictionary<string, string>();
        private const string DefaultUpdateUrl = "https://updates.example/download/moisturelink";
        private UpdateInfo _updInfo;

        private const float RowLiftPx96 = 6f;
        private float _heroBaselineY = 123f;
        private float _dpiY = 96f;

        /// <summary>
        /// -99 lies outside the 1..3 step range, so the first real step always differs from it.
        /// </summary>
        private int _lastCalibStepLogged = -99;
        /// <summary>
        /// -1 means not yet known; demo mode sets both to 2 and StopDemo restores -1.
        /// </summary>
        private int _zeroLim = -1, _filterLvl = -1;

        public MainForm()
        {
            // Checks every command-line argument, the executable path included, for an exact
            // "--demo".
            bool demoArg = Environment.GetCommandLineArgs().Contains("--demo");
            Logger.Log("系统", "App", "启动", "v" + AppVersion + (demoArg ? " (demo)" : ""));
            Logger.Cleanup(90);
            // Handling ThreadException lets WinForms keep running after an exception on the UI
            // thread. The user sees a message that points at the log folder.
            Application.ThreadException += (s, e) =>
            {
                Logger.Log("系统", Actor, "未处理异常", e.Exception.ToString());
                MessageBox.Show("操作出现异常：" + e.Exception.Message + "\r\n详见日志 " + Logger.LogDir, AppCode,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // Here the exception is only logged; the runtime still ends the process after this
            // event.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Logger.Log("系统", "App", "致命异常", e.ExceptionObject.ToString());
            };

            Text = AppTitle;
            // The icon comes from an embedded resource. If the resource is missing or unreadable,
            // the default icon stays and the error is swallowed.
            try
            {
                using (Stream icoStream = typeof(MainForm).Assembly.GetManifestResourceStream("MoistureLinkNeo.app.ico"))
                {
                    if (icoStream != null) Icon = new Icon(icoStream);
                }
            }
            catch { }

            // Falls back to 1280×800 when there is no primary screen. Example: a 1366×728 working
            // area gives a 1280×728 window and a 1180×728 minimum size.
            Rectangle area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
            int width = Math.Min(1280, area.Width);
            int height = Math.Min(800, area.Height);
            MinimumSize = new Size(Math.Min(1180, width), Math.Min(740, height));
            Size = new Size(width, height);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = C_BG;
            DoubleBuffered = true;
            // Lets the form see F11 and Esc before the focused control handles them.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F11) { ToggleFullscreen(); return; }
                if (e.KeyCode == Keys.Escape && _fullscreen) ToggleFullscreen();
            };

            // Config and device list load before BuildUi so the new controls can reflect them.
            // _cfgDemo is read here and used just after BuildUi.
            LoadConfig();
            RestoreDeviceList();
            // 删除自更新留下的旧程序文件
            try { File.Delete(Application.ExecutablePath + ".old"); } catch { }

            BuildUi();
            RefreshPorts();
            RefreshDeviceList();
            // Demo starts only after BuildUi, because StartDemo and StopDemo touch controls built
            // there.
            if (_cfgDemo && !_demo) StartDemo();

            // A Forms timer ticks on the UI thread, so PollDevice runs there.
            _poll = new System.Windows.Forms.Timer { Interval = 500 };
            _poll.Tick += (s, e) => PollDevice();
            _poll.Start();

            // Safe to follow the config check: StartDemo returns at once if demo is already on.
            if (demoArg) StartDemo();

            var commTimer = new System.Windows.Forms.Timer { Interval = 1200 };
            commTimer.Tick += (s, e) => UpdateCommState();
            commTimer.Start();
        }

        // 演示模式：无仪器时模拟一次测试过程
        private void StartDemo()
        {
            // A second call does nothing. The first one fixes the sensor and filter values a real
            // device would report. Only when no stage row is loaded does it seed three demo
            // stages, so real stage data is kept.
            if (_demo) return;
            _demo = true;
            _sensorResol = 2;
            _sensorRange = 6000;
            _zeroLim = 2;
            _filterLvl = 2;
            if (!StageAnyLoaded())
            {
                int[][] stages = new int[10][];
                for (int i = 0; i < stages.Length; i++) stages[i] = new int[5];
                stages[0] = new[] { 1, 1050, 0, 0, 30 };
                stages[1] = new[] { 1, 1200, 1, 1, 0 };
                stages[2] = new[] { 1, 1000, 0, 0, 10 };
                StageSetCache(stages);
            }
            // The handler is detached while Checked is set from code, so the change does not
            // re-enter ToggleDemo and SaveConfig.
            if (_chkDemo != null && !_chkDemo.Checked)
            {
                _chkDemo.CheckedChanged -= DemoCheckChanged;
                _chkDemo.Checked = true;
                _chkDemo.CheckedChanged += DemoCheckChanged;
            }
            if (_lblDemoBadge != null) _lblDemoBadge.Visible = true;
            if (_lblAbout1 != null) UpdateAboutLabels();

            // Each start creates a new timer; StopDemo stops and disposes it.
            _demoTimer = new System.Windows.Forms.Timer { Interval = 400 };
            _demoTimer.Tick += DemoTick;
            _demoTimer.Start();
        }

        private void StopDemo()
        {
            // Undoes StartDemo and blanks the readouts. It needs BuildUi to have run, because
            // _chart, pillState and heroWC are used without null checks.
            if (!_demo) return;
            _demo = false;
            _zeroLim = -1;
            _filterLvl = -1;
            _sensorResol = -1;
            _sensorRange = -1;
            _demoTimer?.Stop();
            _demoTimer?.Dispose();
            _demoTimer = null;
            if (_chkDemo != null && _chkDemo.Checked)
            {
                _chkDemo.CheckedChanged -= DemoCheckChanged;
                _chkDemo.Checked = false;
                _chkDemo.CheckedChanged += DemoCheckChanged;
            }
            if (_lblDemoBadge != null) _lblDemoBadge.Visible = false;

            // Clearing _prevRunning and both status snapshots means the next real status starts
            // from a clean state.
            _prevRunning = false;
            _finalStatus = null;
            _lastStatus = null;
            _chart.Clear();
            _live.Clear();
            HideSaveData();
            SetCard(heroWCVal, "--");
            if (heroWCUnit != null) heroWCUnit.Visible = false;
            SetCard(cardTempVal, "-- ℃");
            SetCard(cardWeightVal, "-- g");
            SetCard(cardStartVal, "-- g");
            SetCard(cardEndVal, "-- g");
            SetCard(cardRunVal, "00:00");
            SetCard(cardTargetVal, "-- ℃");
            if (cardTargetSub != null) cardTargetSub.Visible = false;
            pillState.Set(Lang.T("Standby"), Color.FromArgb(239, 241, 240), C_MUTED);
            // The pill is at least 96 px wide, or the text width plus 30, and sits 20 px inside
            // the card's right edge. An 80 px text gives width 110 at x = heroWC.Width − 130.
            pillState.Width = Math.Max(96, TextRenderer.MeasureText(pillState.Text, pillState.Font).Width + 30);
            pillState.Location = new Point(heroWC.Width - pillState.Width - 20, 18);
        }

        private void DemoCheckChanged(object s, EventArgs e)
        {
            ToggleDemo(_chkDemo.Checked);
        }

        /// <summary>
        /// Does nothing when the requested state already holds; otherwise it logs, switches, then
        /// calls SaveConfig.
        /// </summary>
        private void ToggleDemo(bool on)
        {
            if (on == _demo) return;
            Logger.Log("操作", Actor, on ? "开启演示模式" : "关闭演示模式", null);
            if (on) StartDemo();
            else StopDemo();
            SaveConfig();
        }

        /// <summary>
        /// Each tick is one step t. Temperature rises from 25 toward 105: at t=35 it is
        /// 25+80·(1−e⁻¹) ≈ 75.6. Moisture stays 0 up to t=8, then climbs toward 62.5 %. Values
        /// under 0.5 are forced to 0, but t=9 already gives ≈0.69.
        /// </summary>
        private void DemoTick(object s, EventArgs e)
        {
            _demoT++;
            int t = _demoT;
            double temp = 25 + 80 * (1 - Math.Exp(-t / 35.0));
            double moisture = t < 8 ? 0 : 62.5 * (1 - Math.Exp(-(t - 8) / 90.0));
            if (moisture < 0.5) moisture = 0;
            // Weight falls with moisture; at 10 % it is 4.5·0.9 = 4.05 g.
            double weight = _demoW0 * (1 - moisture / 100);
            bool staged = _cmbHeat != null && _cmbHeat.SelectedIndex == 3;
            // Integer division moves one stage per 20 ticks: t=0..19 gives stage 1, t=45 gives
            // stage 3. It caps at 10, so row = stage−1 stays within 0..9.
            int stage = Math.Min(10, 1 + t / 20);
            double target = (double)_numTarget.Value;
            // Heat mode index 3 is the staged mode. The target comes from that stage's cached row
            // when the row is loaded and positive; otherwise the numeric target box is used.
            if (staged)
            {
                int row = stage - 1;
                if (_stageRowLoaded[row] && _stageCache[row, 1] > 0)
                    target = _stageCache[row, 1] / 10.0;
            }

            // RunSeconds advances 2 per tick, and the timer box is in minutes, so 5 becomes 300 s.
            var status = new DeviceStatus
            {
                Running = true,
                CurTemp = temp,
                LiveTarget = target,
                TargetTemp = target,
                HeatMode = Math.Max(0, _cmbHeat.SelectedIndex),
                CurStage = staged ? stage : 0,
                StopMode = Math.Max(0, _cmbStop.SelectedIndex),
                TargetTimeSec = (int)_numTimer.Value * 60,
                RunSeconds = t * 2,
                CurWeight = weight,
                Moisture = moisture,
                Heating = true,
                SampleReady = 1,
                StartWeight = _demoW0
            };
            // With stop mode index 1, every tick from t=40 on reports the test as finished rather
            // than running.
            if (_cmbStop != null && _cmbStop.SelectedIndex == 1 && t >= 40)
            {
                status.Running = false;
                status.Done = true;
            }
            ApplyStatus(status);
            // Set only after ApplyStatus, so during that call _prevRunning still holds the
            // previous tick's value.
            _prevRunning = status.Running;

            // Simulated calibration progress grows 5 per tick for steps 1 to 3 and stops at 100,
            // which takes 20 ticks. Data is posted only while the calibration page (page 2) is
            // shown and the panel has a handle. BeginInvoke queues the update instead of running
            // it inside this tick.
            if (_demoCalibStep >= 1 && _demoCalibStep <= 3 && _demoCalibDelay < 100)
            {
                _demoCalibDelay = Math.Min(100, _demoCalibDelay + 5);
                if (_calibPanel != null && _curPage == 2 && _calibPanel.IsHandleCreated)
                {
                    _calibPanel.BeginInvoke(new Action(() => _calibPanel.OnCalibData(DemoCalibData())));
                }
            }
        }
    }
}

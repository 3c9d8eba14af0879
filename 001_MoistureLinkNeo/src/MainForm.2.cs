/*
 * Builds the main window in code. A left sidebar holds brand labels and five navigation panels,
 * and a main area holds a header bar above a content panel with five page panels, of which only
 * the realtime page starts visible. Each navigation panel keeps its active state as a bool in its
 * Tag, and its icon panel keeps the icon key in its own Tag. Clicking a navigation panel calls
 * SwitchTab with an index from 0 to 4, which restyles every navigation item, shows one page, sets
 * the title and runs hooks for that page. BuildUi must run before any SwitchTab call, because
 * SwitchTab uses the navigation and page fields that BuildUi assigns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;

namespace MoistureLinkNeo;

public partial class MainForm : Form
{
    /// <summary>
    /// Assigns every sidebar, header and page field, then calls the five page builders last, so
    /// each builder finds its page panel already created and docked.
    /// </summary>
    private void BuildUi()
    {
        _sidebar = new Panel { Dock = DockStyle.Left, Width = 196, BackColor = C_SIDEBAR };
        var brandZh = new Label {
            Text = "示例仪器",
            Font = new Font(Lang.UIFont, 15f, FontStyle.Bold),
            ForeColor = Color.White, AutoSize = true, Location = new Point(24, 26),
            BackColor = Color.Transparent
        };
        var code = new Label {
            Text = AppCode,
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(143, 181, 156), AutoSize = true, Location = new Point(25, 56),
            BackColor = Color.Transparent
        };
        var sub = new Label { Text = "水分测定仪操作终端", Font = new Font(Lang.UIFont, 8f), ForeColor = Color.FromArgb(110, 147, 124), AutoSize = true, Location = new Point(25, 78), BackColor = Color.Transparent };
        var dot = new Label { Text = "●", Font = new Font("Segoe UI", 10f), ForeColor = C_PRIMARY, AutoSize = true, Location = new Point(162, 32), BackColor = Color.Transparent };
        _sidebar.Controls.AddRange(new Control[] { brandZh, code, sub, dot });
        // Each navigation panel is created and placed 50 px below the one before, starting at
        // y=108. The click index passed to SwitchTab must match the page order that SwitchTab
        // uses: 0 realtime, 1 history, 2 calibration, 3 method library, 4 settings.
        _navReal = MakeNav("real", Lang.T("Realtime"), true);
        _navReal.Location = new Point(12, 108); _navReal.Click += (s, e) => SwitchTab(0);
        _navHist = MakeNav("hist", Lang.T("History"), false);
        _navHist.Location = new Point(12, 158); _navHist.Click += (s, e) => SwitchTab(1);
        _navCalib = MakeNav("calib", Lang.T("Calibration"), false);
        _navCalib.Location = new Point(12, 208); _navCalib.Click += (s, e) => SwitchTab(2);
        _navMeth = MakeNav("meth", Lang.T("MethodLib"), false);
        _navMeth.Location = new Point(12, 258); _navMeth.Click += (s, e) => SwitchTab(3);
        _navSet = MakeNav("set", Lang.T("Settings"), false);
        _navSet.Location = new Point(12, 308); _navSet.Click += (s, e) => SwitchTab(4);
        _sidebar.Controls.AddRange(new Control[] { _navReal, _navHist, _navCalib, _navMeth, _navSet });
        var ver = new Label {
            Text = "v3.12.2 · VM-E Series",
            Font = new Font("Segoe UI", 8f), ForeColor = Color.FromArgb(94, 122, 102),
            AutoSize = true, BackColor = Color.Transparent
        };
        _sidebar.Controls.Add(ver);
        // Keeps the version label pinned 26 px above the sidebar's bottom edge whenever the
        // sidebar's height changes, for example when the window is resized or goes fullscreen.
        _sidebar.Resize += (s, e) => ver.Location = new Point(20, _sidebar.Height - 26);

        // ===== 主区 =====
        var main = new Panel { Dock = DockStyle.Fill, BackColor = C_BG };
        var header = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = C_BG };
        _lblPageTitle = new Label {
            Text = Lang.T("Realtime"),
            Font = new Font(Lang.UIFont, 14f, FontStyle.Bold),
            ForeColor = C_TEXT, AutoSize = true, Location = new Point(8, 18),
            BackColor = Color.Transparent
        };
        // 本测试采用的完整方法名（类似顶栏页签，写在页面标题右侧；方法切换时由各页面同步刷新）
        _lblCurMethod = new Label {
            Text = "",
            Font = new Font(Lang.UIFont, 9f, FontStyle.Bold),
            ForeColor = C_PRIMARY_DK, BackColor = Color.Transparent,
            AutoSize = false, AutoEllipsis = true,
            Size = new Size(300, 22), TextAlign = ContentAlignment.MiddleLeft,
            Visible = false, Location = new Point(140, 22)
        };
        header.Controls.Add(_lblPageTitle);
        header.Controls.Add(_lblCurMethod);
        RefreshCurMethodLabel();

        _lblPort = new Label { Text = Lang.T("Port"), Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, BackColor = Color.Transparent };

        _cmbPort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = new Font(Lang.UIFont, 9.5f), Size = new Size(100, 28) };
        _btnRefresh = MakeBtn(Lang.T("Refresh"), Color.White, C_TEXT, 84, 34);
        _btnRefresh.Click += (s, e) => RefreshPorts();
        _btnConnect = MakeBtn(Lang.T("Connect"), C_PRIMARY, Color.White, 92, 34);
        _btnConnect.Click += (s, e) => ToggleConnect();
        _btnFull = MakeBtn("⛶ " + Lang.T("Fullscreen"), Color.White, C_TEXT, 92, 34);
        _btnFull.Click += (s, e) => ToggleFullscreen();

        _ledComm = new Panel { Size = new Size(10, 10), BackColor = Color.Gray };
        _lblComm = new Label { Text = Lang.T("CommClosed"), Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, BackColor = Color.Transparent };
        _lblUser = new Label { Text = "👤 " + _userName, Font = new Font(Lang.UIFont, 9.5f, FontStyle.Bold), ForeColor = C_PRIMARY_DK, AutoSize = true, BackColor = Color.Transparent };
        // 第二行：设备切换（测试中不可连新端口，下拉仅列已连接设备，断开走独立按钮）
        _lblDeviceCap = new Label { Text = Lang.T("DevCap"), Font = F_CAP, ForeColor = C_MUTED, AutoSize = true, BackColor = Color.Transparent, Location = new Point(8, 45) };
        _cmbDevice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = new Font(Lang.UIFont, 9f), Size = new Size(190, 26), Location = new Point(76, 41) };
        // The combo's item index is used directly as an index into _devices, so both lists must
        // stay in the same order. The handler does nothing while _devSwitching or _demo is set, or
        // when the index falls outside _devices, for example -1 when nothing is selected.
        _cmbDevice.SelectedIndexChanged += (s, e) => {
            if (_devSwitching || _demo) return;
            int i = _cmbDevice.SelectedIndex;
            if (i < 0 || i >= _devices.Count) return;
            var ctx = _devices[i];
            if (ctx.Connected) SwitchDevice(ctx);
            else ConnectDevice(ctx);   // 试连：成功才加入隔离池，失败保持原选项
        };
        _btnDevDisconnect = MakeBtn(Lang.T("DevDrop"), Color.White, C_TEXT, 76, 26);
        _btnDevDisconnect.Location = new Point(278, 40);
        _btnDevDisconnect.Click += (s, e) => Disconnect(null);
        header.Controls.Add(_lblDeviceCap); header.Controls.Add(_cmbDevice); header.Controls.Add(_btnDevDisconnect);

        header.Controls.AddRange(new Control[] { _lblPort, _cmbPort, _btnRefresh, _btnConnect, _btnFull, _lblUser, _ledComm, _lblComm });
        header.Resize += (s, e) => LayoutHeader();
        // Besides re-running LayoutHeader when the header is wider than 300 px, each paint moves
        // the method label to 18 px past the title's right edge. The title is AutoSize and its
        // width changes whenever SwitchTab sets new text: a title at Left 8 with Width 80 puts the
        // label at Left 106.
        header.Paint += (s, e) => {
            if (header.Width > 300) LayoutHeader();
            // 页面标题变动相关布局（无任何颜色/样式改动）
            if (_lblCurMethod != null && _lblPageTitle != null) {
                int titleR = _lblPageTitle.Left + _lblPageTitle.Width + 18;
                // Left is assigned only when it differs from the target, so a paint whose title
                // has not moved leaves the label's bounds untouched.
                if (_lblCurMethod.Left != titleR) _lblCurMethod.Left = titleR;
            }
        };

        var content = new Panel { Dock = DockStyle.Fill, BackColor = C_BG };

        // 实时数据 页
        _pageReal = new Panel { Dock = DockStyle.Fill, BackColor = C_BG, Padding = new Padding(8, 0, 8, 8) };
        // 历史数据 页
        _pageHist = new Panel { Dock = DockStyle.Fill, BackColor = C_BG, Padding = new Padding(8, 0, 8, 8), Visible = false };
        // 系统设置 页
        _pageSet = new Panel { Dock = DockStyle.Fill, BackColor = C_BG, Padding = new Padding(8, 0, 8, 8), Visible = false };
        // Only the settings page scrolls, so its content may be taller than the visible area.
        _pageSet.AutoScroll = true;
        // 水分校准 页
        _pageCalib = new Panel { Dock = DockStyle.Fill, BackColor = C_BG, Visible = false };
        // 测试方法库 页
        _pageMeth = new Panel { Dock = DockStyle.Fill, BackColor = C_BG, Padding = new Padding(8, 0, 8, 8), Visible = false };
        // All five pages fill the same content panel at once; SwitchTab decides which one shows by
        // setting Visible.
        content.Controls.Add(_pageCalib); content.Controls.Add(_pageMeth); content.Controls.Add(_pageSet); content.Controls.Add(_pageReal); content.Controls.Add(_pageHist);
        main.Controls.Add(content);
        // WinForms docks controls in reverse order of their index in Controls. Adding the header
        // after the content lets the Top header claim its 70 px before the Fill content takes the
        // rest.
        main.Controls.Add(header);

        Controls.Add(main);
        // The sidebar is added after the main panel for the same docking reason: it claims its 196
        // px on the left first, and the Fill main panel gets the remaining width.
        Controls.Add(_sidebar);

        BuildRealtimePage();
        BuildHistoryPage();
        BuildSettingsPage();
        BuildCalibPage();
        BuildMethodsPage();
    }

    private void BuildCalibPage()
    {
        _calibPanel = new CalibrationPanel(this);
        _pageCalib.Controls.Add(_calibPanel);
    }

    // ===== 导航项（侧边栏内）=====
    private Panel MakeNav(string icon, string text, bool active)
    {
        // Tag holds the active flag as a boxed bool. The hover handlers below and StyleNav both
        // read or write it, so only inactive items change colour on hover.
        var p = new Panel { Size = new Size(172, 40), BackColor = active ? C_PRIMARY : C_SIDEBAR, Cursor = Cursors.Hand, Tag = active };
        // 图标：使用自绘着色 Panel（同字体无按选中/未选中描边切换的统一线形）
        var iconLbl = new Panel { Size = new Size(22, 22), BackColor = Color.Transparent, Enabled = false,
                                  Tag = icon, ForeColor = active ? Color.White : Color.FromArgb(154, 180, 162) };
        // The icon is drawn on every paint by DrawNavIcon, which takes its colour from the panel's
        // ForeColor and its shape from the panel's Tag.
        iconLbl.Paint += (s, e) => DrawNavIcon((Panel)s!, e.Graphics);
        var tl = new Label { Text = text, AutoSize = true, BackColor = Color.Transparent, Enabled = false,
                             Font = new Font(Lang.UIFont, 10f, active ? FontStyle.Bold : FontStyle.Regular),
                             ForeColor = active ? Color.White : Color.FromArgb(154, 180, 162) };
        p.Controls.Add(iconLbl); p.Controls.Add(tl);
        // MakeNav adds the icon before the text label because PositionNav and StyleNav find them
        // by index 0 and 1.
        PositionNav(p);
        p.MouseEnter += (s, e) => { if (p.Tag is not true) p.BackColor = C_SIDEBAR_HOVER; };
        p.MouseLeave += (s, e) => { if (p.Tag is not true) p.BackColor = C_SIDEBAR; };
        return p;
    }

    /// <summary>自绘导航图标：5 套同字体并列，按各自 Tag 键进行着色描线（与按钮文字同色）
    ///   real=六边形 hist=三条网格行 calib=校准秤 meth=试管 set=齿轮</summary>
    private static void DrawNavIcon(Panel p, Graphics g)
    {
        // All shapes are drawn around the centre (11, 11) of the 22×22 icon panel. A Tag that
        // matches no case leaves the panel blank.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(p.ForeColor, 1.7f);
        float cx = 11, cy = 11;
        switch (p.Tag as string)
        {
            case "real":
                var pts = new PointF[6];
                for (int i = 0; i < 6; i++) {
                    // Hexagon vertices start at 30° and step by 60°. i=0 gives about (17.5, 14.75)
                    // and i=1 gives (11, 18.5), so the hexagon has corners pointing straight up
                    // and down.
                    double a = Math.PI / 3 * i + Math.PI / 6;
                    pts[i] = new PointF((float)(cx + 7.5 * Math.Cos(a)), (float)(cy + 7.5 * Math.Sin(a)));
                }
                g.DrawPolygon(pen, pts);
                break;
            case "hist":
                g.DrawLine(pen, 4, 6.5f, 18, 6.5f);
                g.DrawLine(pen, 4, 11f, 18, 11f);
                g.DrawLine(pen, 4, 15.5f, 18, 15.5f);
                break;
            case "calib":
                g.DrawLine(pen, cx, 5.5f, cx, 16.5f);
                g.DrawLine(pen, 7, 16.5f, 15, 16.5f);
                g.DrawLine(pen, 4, 7.5f, 18, 7.5f);
                // GDI+ measures angles clockwise with y pointing down, so a sweep from 0° to 180°
                // draws the lower half of each 5.6 px circle, hanging below the beam at y=7.5.
                g.DrawArc(pen, 2.6f, 7.5f, 5.6f, 5.6f, 0, 180);
                g.DrawArc(pen, 13.8f, 7.5f, 5.6f, 5.6f, 0, 180);
                break;
            case "meth":
                g.DrawLine(pen, 7.5f, 4, 14.5f, 4);
                g.DrawLine(pen, 8.5f, 4, 8.5f, 12f);
                g.DrawLine(pen, 13.5f, 4, 13.5f, 12f);
                // Starting at 180° and sweeping 180° clockwise draws the upper half of the
                // ellipse. It joins the two wall ends at (8.5, 12) and (13.5, 12).
                g.DrawArc(pen, 8.5f, 8, 5f, 8f, 180, 180);
                // The dot is filled with the pen's own brush, so it always matches the outline
                // colour.
                g.FillEllipse(pen.Brush, 10f, 12.5f, 2.4f, 2.4f);
                break;
            case "set":
                g.DrawEllipse(pen, cx - 5, cy - 5, 10, 10);
                g.DrawEllipse(pen, cx - 2.2f, cy - 2.2f, 4.4f, 4.4f);
                // Eight spokes, one every 45°, run from radius 5.6 to 8.4, just outside the outer
                // ring of radius 5. For example, i=2 gives the spoke from (11, 16.6) to (11,
                // 19.4).
                for (int i = 0; i < 8; i++) {
                    double a = Math.PI / 4 * i;
                    g.DrawLine(pen, (float)(cx + 5.6 * Math.Cos(a)), (float)(cy + 5.6 * Math.Sin(a)),
                                    (float)(cx + 8.4 * Math.Cos(a)), (float)(cy + 8.4 * Math.Sin(a)));
                }
                break;
        }
    }

    /// <summary>
    /// Centres both children vertically in the 40 px item: a 22 px icon gets y=9. The text label's
    /// top depends on its AutoSize height.
    /// </summary>
    private static void PositionNav(Panel p)
    {
        var icon = p.Controls[0]; var tl = (Label)p.Controls[1];
        icon.Location = new Point(16, (p.Height - icon.Height) / 2);
        tl.Location = new Point(50, (p.Height - tl.Height) / 2);
    }

    /// <summary>
    /// Uses the same colours and font weights as MakeNav, so a restyled item matches a newly built
    /// one. The icon must be invalidated because its colour is read only when it paints.
    /// </summary>
    private void StyleNav(Panel l, bool active)
    {
        l.Tag = active; l.BackColor = active ? C_PRIMARY : C_SIDEBAR;
        var iconP = (Panel)l.Controls[0]; var tl = (Label)l.Controls[1];
        Color fore = active ? Color.White : Color.FromArgb(154, 180, 162);
        iconP.ForeColor = fore; iconP.Invalidate();
        tl.ForeColor = fore;
        tl.Font = new Font(Lang.UIFont, 10f, active ? FontStyle.Bold : FontStyle.Regular);
    }

    private void SwitchTab(int page)
    {
        // The early return means re-clicking the current item does not repeat the calibration
        // hooks, the log entries or the history read.
        if (_curPage == page) return;
        // Both flags are computed before _curPage is overwritten, because they compare the old
        // page with the new one.
        bool toCalib = page == 2 && _curPage != 2;
        bool fromCalib = _curPage == 2 && page != 2;
        _curPage = page;
        StyleNav(_navReal, page == 0); StyleNav(_navHist, page == 1); StyleNav(_navCalib, page == 2); StyleNav(_navMeth, page == 3); StyleNav(_navSet, page == 4);
        _pageReal.Visible = page == 0; _pageHist.Visible = page == 1;
        _pageCalib.Visible = page == 2; _pageMeth.Visible = page == 3;
        _pageSet.Visible = page == 4;
        // Any index other than 0 to 3 gets the Settings title. An index above 4 hides all five
        // pages.
        _lblPageTitle.Text = page == 0 ? Lang.T("Realtime") : page == 1 ? Lang.T("History") : page == 2 ? Lang.T("Calibration") : page == 3 ? Lang.T("MethodLibTitle") : Lang.T("Settings");
        // 校准约束：离开校准页即自动中止校准
        if (fromCalib) _calibPanel?.OnPageLeave();
        // At most one of fromCalib and toCalib is true, so the calibration panel gets either a
        // leave call or an enter call on each switch, never both.
        if (toCalib) _calibPanel?.OnPageEnter();
        // The settings layout is recomputed each time that page is shown.
        if (page == 4) LayoutSettings();
        if (page == 3) Logger.Log("操作", Actor, "进入测试方法库", null);
        if (toCalib) Logger.Log("校准", Actor, "进入校准模块", null);
        // Each entry into the history page starts ReadStageAllAsync without awaiting it, so the
        // tab switch returns before the read finishes.
        if (page == 1) { ReadStageAllAsync(); }
    }

    /// <summary>
    /// The hover colour is a darker primary only for primary-coloured buttons and a light tint for
    /// all others. A border is drawn only when the base colour is exactly white.
    /// </summary>
    private RoundedButton MakeBtn(string text, Color back, Color fore, int w, int h) => new() {
        Text = text, Size = new Size(w, h),
        BaseColor = back, HoverColor = back == C_PRIMARY ? C_PRIMARY_DK : Color.FromArgb(240, 244, 241),
        TextColor = fore,
        BorderColor = back == Color.White ? Color.FromArgb(227, 232, 229) : Color.Transparent,
    };

}

/*
 * Keeps up to 4096 samples, each with Wc, Sc, Weight and Temp values, and draws them as a
 * custom-painted trend chart. Add appends to a fixed array, and once the array is full it shifts
 * left. OnPaint cuts the visible window out of that array using _span, the window width in
 * samples, and _off, the distance back from the newest sample. The wheel, drag and double-click
 * handlers change those two values. Percentage series and temperature share the main plot, while
 * weight gets its own band below it. RenderToBitmap copies state into an enlarged clone whose
 * RenderScale multiplies every layout constant, so the same OnPaint produces the export.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MoistureLinkNeo;

/// <summary>
/// 手测趋势图（WinForms 自绘）。
/// 维护一段样点历史（≤ 4096 点，1Hz ≈ 70 min），按“可见跨度 + 回看偏移”显示；
/// 窗口跨度默认显示全部，滚轮缩放（左键拖平移），双击复位。
/// RenderToBitmap 按指定倍率渲染同一套绘制到位图。
/// 图例常驻，点击可开关对应系列；含水率/含固率画 0~100%，重量/温度画数值轴。
/// </summary>
public class TrendChart : Control
{
    /// <summary>
    /// One chart point; its four values are plotted as series 0 to 3 in declaration order.
    /// </summary>
    public struct Sample
    {
        public float Wc, Sc, Weight, Temp;
        public float Sec; // 自启动秒；<0 时按采样序号
    }

    // (名称, 颜色, 线宽, 虚线, 对应轴: 0=百分比, 1=重量, 2=温度)
    static readonly (string Ko, Color C, float W, bool Dash, int Axis)[] Series =
    {
        ("含水率", Color.FromArgb(25, 127, 59), 2.2f, false, 0),
        ("含固率", Color.FromArgb(42, 157, 143), 1.8f, false, 0),
        ("重量",   Color.FromArgb(43, 108, 176), 1.5f, true,  1),
        ("温度",   Color.FromArgb(230, 162, 60), 1.4f, false, 2),
    };

    public int Capacity = 4096;
    /// <summary>
    /// Samples sit oldest first in slots 0.._count-1, and _count never exceeds the array length;
    /// after that Add shifts instead of growing.
    /// </summary>
    readonly Sample[] _buf = new Sample[4096]; int _count;

    // 显示窗口
    int _span = int.MaxValue; int _off; // _off = 距最新的偏移

    // 显示样式（由控制面板写）
    public bool Scatter;
    /// <summary>
    /// These formatters feed only the legend's latest-value text; the weight band limits use a
    /// fixed three-decimal format of their own.
    /// </summary>
    public Func<float, string> FmtPct = v => v.ToString("0.0");
    public Func<float, string> FmtWeight = v => v.ToString("0.000");

    // 系列图例可见性（控制面板勾选 / 图例点击写入）；默认全部显示。
    readonly bool[] _vis = { true, true, true, true };
    /// <summary>
    /// Returns a copy, so editing the result changes nothing; visibility changes go through SetVis,
    /// which also repaints.
    /// </summary>
    public bool[] Vis => (bool[])_vis.Clone();
    /// <summary>
    /// Copies up to the shorter length, so a short array leaves the remaining series as they were,
    /// and null is ignored. It does not raise VisChanged, which only legend clicks do.
    /// </summary>
    public void SetVis(bool[] v) { if (v == null) return; for (int i = 0; i < _vis.Length && i < v.Length; i++) _vis[i] = v[i]; Invalidate(); }
    /// <summary>图例被用户点击后触发。</summary>
    public event Action? VisChanged;
    /// <summary>
    /// OnPaint fills these in, so clicks match the last drawn legend layout and hit nothing before
    /// the first paint.
    /// </summary>
    readonly Rectangle[] _legendHit = new Rectangle[4]; // 绘制时记录，MouseClick 命中

    public TrendChart()
    {
        // Layout is derived from Width and Height, so ResizeRedraw repaints on every size change;
        // double buffering with user painting avoids flicker.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Font = new Font(Lang.UIFont, 7.5f);
        Cursor = Cursors.Hand;

        MouseWheel += (_, e) =>
        {
            // Fewer than four samples are not worth zooming.
            if (_count < 4) return;
            // Wheel up narrows the window to 80% of its width, wheel down widens it to 125%.
            float f = e.Delta > 0 ? 0.8f : 1.25f;
            // The new span stays between 16 samples (or the count, if smaller) and all samples.
            // E.g. 1000 samples, span 1000, wheel up: ns = 800.
            int ns = (int)Math.Clamp(_span * f, Math.Min(16, _count), _count);
            var r = Area();
            // 0 at the plot's left edge, 1 at its right; it uses the unscaled Area() because mouse
            // positions are screen pixels.
            float frac = r.Width > 0 ? Math.Clamp((float)(e.X - r.X) / r.Width, 0, 1) : 1;
            // 锚点：回看时以鼠标 X 对应的数据点为轴；未回看且缩小时以“最新”为轴
            if (_off == 0 && e.Delta < 0) { _span = ns; }
            else
            {
                // center is the new window's first sample index: the old left edge plus frac times
                // the old span finds the sample under the cursor, and subtracting frac times the
                // new span keeps it at the same fraction. E.g. count 1000, off 100, span 800, frac
                // 0.5, ns 640: 100 + 400 - 320 = 180.
                int center = Math.Clamp(_count - _off - _span + (int)(frac * _span) - (int)(frac * ns), 0, Math.Max(0, _count - ns));
                // Turns that left edge back into an offset from the newest sample; the example
                // gives 1000 - 180 - 640 = 180.
                _off = Math.Clamp(_count - center - ns, 0, Math.Max(0, _count - ns));
                _span = ns;
            }
            Invalidate();
        };
        // Stores the drag start and the offset at that moment, so each move is computed from the
        // start instead of accumulating.
        MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) { _down = e.Location; _dragOff = _off; } };
        MouseMove += (_, e) =>
        {
            // An X of -1 marks no active drag; mouse up and leave set it.
            if (_down.X < 0 || e.Button != MouseButtons.Left) return;
            int w = Math.Max(1, Area().Width);
            // Pixels dragged convert to samples through span per plot width, and dragging right
            // raises _off, moving back in time. E.g. span 400, width 800: 100 pixels moves 50
            // samples.
            int delta = (e.X - _down.X) * _span / w;
            // 0 keeps the newest sample at the right edge; count minus span puts the oldest at the
            // left.
            _off = Math.Clamp(_dragOff + delta, 0, Math.Max(0, _count - _span));
            Invalidate();
        };
        MouseUp += (_, e) => _down = new Point(-1, -1);
        MouseLeave += (_, e) => { if (e != null) _down = new Point(-1, -1); };
        MouseDoubleClick += (_, e) => ResetView();
        // 图例点击开关对应系列；点中后触发 VisChanged
        MouseClick += (_, e) =>
        {
            // Only the first rectangle containing the click toggles its series, then VisChanged
            // lets listeners re-read Vis.
            for (int i = 0; i < _legendHit.Length; i++)
                if (_legendHit[i].Contains(e.Location))
                {
                    _vis[i] = !_vis[i]; VisChanged?.Invoke(); Invalidate();
                    break;
                }
        };
    }

    Point _down = new(-1, -1); int _dragOff;

    /// <summary>RenderToBitmap 把控件放大时使用的倍率，绘制尺寸经此放大。</summary>
    public float RenderScale { get; set; } = 1f;
    /// <summary>
    /// S keeps fractions for pen widths and dot sizes; Si rounds for integer layout rectangles.
    /// </summary>
    float S(float v) => v * RenderScale;
    int Si(float v) => (int)Math.Round(v * RenderScale);

    // 鼠标交互用的绘图区（屏幕坐标，不缩放）
    Rectangle Area() => new(44, 10, Width - 58, Height - 40);

    /// <summary>
    /// A span of int.MaxValue means all samples; OnPaint caps it with Math.Min(_span, _count).
    /// </summary>
    public void ResetView() { _span = int.MaxValue; _off = 0; Invalidate(); }

    public void Add(float wc, float sc, float weight, float temp, float sec = -1)
    {
        var s = new Sample { Wc = wc, Sc = sc, Weight = weight, Temp = temp, Sec = sec < 0 ? _count : sec };
        // When full, every sample moves left by one, dropping the oldest, and the new one goes
        // last, so the order stays oldest to newest.
        if (_count < _buf.Length) _buf[_count++] = s;
        else { Array.Copy(_buf, 1, _buf, 0, _buf.Length - 1); _buf[^1] = s; }
        Invalidate();
    }
    public void Clear()
    {
        // Also resets the view so an old zoom or offset does not carry over to new data.
        _count = 0; _span = int.MaxValue; _off = 0; Invalidate();
    }

    // ---- 图像化导出 ----
    public Bitmap RenderToBitmap(int scale = 2)
    {
        // Scale is limited to 1..4.
        scale = Math.Max(1, Math.Min(4, scale));
        int lw = Math.Max(1, Width), lh = Math.Max(1, Height);
        // A new control receives the data, visibility, window, formatters and a scaled font, so
        // the export shows exactly the current window at a larger pixel size.
        var clone = new TrendChart
        {
            Size = new Size(lw * scale, lh * scale), Scatter = Scatter, RenderScale = scale,
            FmtPct = FmtPct, FmtWeight = FmtWeight,
            Font = new Font(Font.FontFamily, Font.Size * scale, Font.Style),
        };
        clone.SetVis(_vis);
        // Copies only the filled part of the buffer.
        clone._count = _count; Array.Copy(_buf, clone._buf, _count);
        clone._span = _span; clone._off = _off;
        var bmp = new Bitmap(lw * scale, lh * scale);
        // 句柄必须先产出，否则 DrawToBitmap 不会绘制
        _ = clone.Handle;
        // Runs the clone's OnPaint into the bitmap; the caller receives the bitmap.
        clone.DrawToBitmap(bmp, new Rectangle(0, 0, lw * scale, lh * scale));
        return bmp;
    }

    /// <summary>
    /// Paints the grid, then the legend, which records hit areas, then either the waiting message
    /// or the series, review marker, axis labels, weight band labels and time axis.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        // 温度刻度统一 1 位小数
        static string fmt(float v) => v.ToString("0.0");
        // 时间轴标签：不足 1 小时为 分:秒，否则 时:分:秒
        static string FmtT(float sec)
        {
            // E.g. 3725 s gives 1:02:05 and 125 s gives 2:05.
            int s = (int)Math.Round(sec);
            if (s >= 3600) return $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
            return $"{s / 60}:{s % 60:00}";
        }
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.White);
        // 所有面板常量经 Si() 缩放（RenderScale=1 上屏、>1 导出位图）
        var area = new Rectangle(Si(44), Si(10), Width - Si(58), Height - Si(40));
        // A plot this small gets only the white background, and the legend hit rectangles keep
        // their old values.
        if (area.Width < Si(40) || area.Height < Si(20)) return;

        // 底部重量带：主图区之下单独一条，显示重量折线
        int bandH = Math.Max(Si(34), (int)(area.Height * 0.2));
        // The band is at least 34 scaled pixels or a fifth of the area, with 12 pixels of gap.
        // E.g. area height 260 at scale 1: band 52, main 196.
        var main = new Rectangle(area.X, area.Y, area.Width, area.Height - bandH - Si(12));
        var band = new Rectangle(area.X, area.Bottom - bandH, area.Width, bandH);

        // 横向网格（主图区）
        using (var gp = new Pen(Color.FromArgb(238, 242, 239)))
            for (int k = 0; k <= 4; k++) g.DrawLine(gp, main.X, main.Y + main.Height * k / 4, main.Right, main.Y + main.Height * k / 4);

        // 左上角图例，同时显示最新值
        var last = _count > 0 ? _buf[_count - 1] : default;
        int rx = area.X + Si(8), ry = area.Y + Si(6);
        // With no samples, last is default, so the legend shows zeros.
        string[] stxt = { FmtPct(last.Wc) + "%", FmtPct(last.Sc) + "%", FmtWeight(last.Weight) + "g", last.Temp.ToString("0.0") + "℃" };
        int ix = rx;
        for (int i = 0; i < Series.Length; i++)
        {
            bool on = _vis[i];
            // Hidden series get a grey dot and grey text but stay clickable.
            using (var dot = new SolidBrush(on ? Series[i].C : Color.FromArgb(201, 209, 204)))
                g.FillEllipse(dot, ix, ry, S(8), S(8));
            string txt = stxt[i];
            string name = i == 0 ? Lang.T("WC") : i == 1 ? Lang.T("SC") : i == 2 ? Lang.T("CurWeight") : Lang.T("CurTemp");
            string full = name + " " + txt;
            int cap = Si(110);
            // Capped at 110 scaled pixels; the hit rectangle and the next entry's position both
            // use this capped width.
            int tw = Math.Min(cap, TextRenderer.MeasureText(full, Font).Width);
            TextRenderer.DrawText(g, full, Font, new Rectangle(ix + Si(12), ry - Si(3), Si(110), Si(14)),
                on ? Color.FromArgb(96, 106, 100) : Color.FromArgb(184, 194, 188), TextFormatFlags.Left);
            _legendHit[i] = new Rectangle(ix - Si(2), ry - Si(4), Si(16) + tw, Si(18));
            ix += Si(12) + tw + Si(14);
        }

        // 空态：数据不足时保留网格与图例，中间提示等待数据
        if (_count < 2)
        {
            // Fewer than two samples cannot form a line; grid and legend remain so series can
            // still be toggled.
            TextRenderer.DrawText(g, Lang.T("WaitData"), Font, area, Color.FromArgb(176, 186, 181), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        int span = Math.Min(_span, _count);
        int start = _count - _off - span; // 窗口左端允许到 0（视图可完整滑过起点）
        // When the offset goes past the oldest sample, the window is trimmed rather than shifted.
        // E.g. count 100, span 80, off 40: start -20 becomes start 0 with span 60.
        if (start < 0) { span += start; start = 0; }
        if (span < 2) return;

        // 可见窗口的样点一次取出
        var pts = new Sample[span];
        // Copying lets the rest of painting index the window from 0.
        Array.Copy(_buf, start, pts, 0, span);
        int cnt = span;
        float tMin = float.MaxValue, tMax = float.MinValue;
        foreach (var p in pts) { tMin = Math.Min(tMin, p.Temp); tMax = Math.Max(tMax, p.Temp); }
        // A range under 4 degrees is widened by 2 on each side so a flat trace sits mid-chart.
        // E.g. 25.0..26.0 becomes 23.0..28.0.
        if (tMax - tMin < 4f) { tMax += 2f; tMin -= 2f; }
        float wMin = float.MaxValue, wMax = float.MinValue;
        foreach (var p in pts) { wMin = Math.Min(wMin, p.Weight); wMax = Math.Max(wMax, p.Weight); }
        // E.g. 1.000..1.010 g becomes 0.975..1.035 g.
        if (wMax - wMin < 0.05f) { wMax += 0.025f; wMin -= 0.025f; } // 重量窄幅放大
        float t0 = pts[0].Sec, t1 = pts[cnt - 1].Sec;
        // X positions follow Sec when the window spans more than half a second; otherwise samples
        // are spaced evenly by index.
        bool timeAxis = t1 > t0 + 0.5f; // 秒级采样才画时间轴；纯点数采样仍按索引

        // 每个系列连线只取它自己的数值。
        float MapPct(float v) => main.Bottom - v / 100f * main.Height;
        // Temperature fills the main height from tMin to tMax; the 1e-6 keeps the divisor nonzero.
        float MapTemp(float v) => main.Bottom - (v - tMin) / (tMax - tMin + 1e-6f) * main.Height;
        // 重量映射到底部重量带
        float MapWeight(float v) => band.Bottom - (v - wMin) / (wMax - wMin + 1e-6f) * band.Height;
        // Time mode relies on t1 > t0, which timeAxis ensures; index mode divides by cnt - 1,
        // which is at least 1 after the span check.
        float MapX(int i) => timeAxis
            ? area.X + area.Width * (pts[i].Sec - t0) / (t1 - t0)
            : area.X + (float)area.Width * i / (cnt - 1);

        // 散点降采样：窗口大时按步长跳点
        int step = Math.Max(1, cnt / Math.Max(60, area.Width * 2));
        // 先重量再其它；折线按像素列累 min/max，一遍扫完后按列顺序连线
        for (int s = Series.Length - 1; s >= 0; s--)
        {
            // Reverse order paints temperature and weight first, leaving Wc on top.
            var ser = Series[s];
            if (!_vis[s]) continue;
            if (Scatter)
            {
                using var pb = new SolidBrush(ser.C);
                // step skips points once samples outnumber twice the plot width (or 60). E.g. 4000
                // samples at width 600: step = 4000 / 1200 = 3.
                for (int i = 0; i < cnt; i += step)
                {
                    float v = s == 0 ? pts[i].Wc : s == 1 ? pts[i].Sc : s == 2 ? pts[i].Weight : pts[i].Temp;
                    float py = ser.Axis == 0 ? MapPct(v) : ser.Axis == 1 ? MapWeight(v) : MapTemp(v);
                    g.FillEllipse(pb, MapX(i) - S(2.2f), py - S(2.2f), S(4.4f), S(4.4f));
                }
                continue;
            }
            using var pen = new Pen(ser.C, S(ser.W));
            if (ser.Dash) pen.DashStyle = DashStyle.Dash;
            // One bucket per pixel column, at least two.
            int cols = Math.Max(2, area.Width);
            var mn = new float[cols]; var mx = new float[cols]; var ux = new float[cols];
            for (int c = 0; c < cols; c++) { mn[c] = float.MaxValue; mx[c] = float.MinValue; }
            // Each column keeps the lowest and highest y of the samples mapping to it plus the
            // last x, so drawing stays near one stroke per column however many samples there are.
            for (int i = 0; i < cnt; i++)
            {
                float v = s == 0 ? pts[i].Wc : s == 1 ? pts[i].Sc : s == 2 ? pts[i].Weight : pts[i].Temp;
                float py = ser.Axis == 0 ? MapPct(v) : ser.Axis == 1 ? MapWeight(v) : MapTemp(v);
                float upx = MapX(i);
                int col = (int)upx - area.X;
                if (col < 0) col = 0; else if (col >= cols) col = cols - 1;
                if (py < mn[col]) mn[col] = py;
                if (py > mx[col]) mx[col] = py;
                ux[col] = upx;
            }
            PointF? prev = null;
            for (int c = 0; c < cols; c++)
            {
                // Empty columns are skipped, so the line jumps straight from the previous filled
                // column.
                if (mn[c] > mx[c]) continue;
                var p1 = new PointF(ux[c], mn[c]);
                var p2 = new PointF(ux[c], mx[c]);
                if (prev.HasValue)
                {
                    // Connects the previous column's max y to this column's min y, then draws the
                    // column's vertical extent if it exceeds half a pixel.
                    g.DrawLine(pen, prev.Value, p1);
                    if (Math.Abs(mn[c] - mx[c]) > 0.5f) g.DrawLine(pen, p1, p2);
                }
                else if (Math.Abs(mn[c] - mx[c]) > 0.5f) g.DrawLine(pen, p1, p2);
                prev = p2;
            }
        }

        // 回看态顶角标记（脱离最新时明示）
        if (_off > 0)
            TextRenderer.DrawText(g, "◀ " + Lang.X("回看中 · 滚轮缩放 · 双击复位", "Reviewing · wheel zoom · double-click reset", "Просмотр · колесо: зум · дабл-клик: сброс", "돌아보기 · 휠 확대/축소 · 더블클릭 초기화", "Revisión · rueda: zoom · doble clic: restablecer", "遡り表示 · ホイール拡大 · ダブルクリックで復元"), Font,
                new Rectangle(area.Right - Si(230), area.Y + Si(20), Si(230), Si(14)), Color.FromArgb(138, 148, 143), TextFormatFlags.Right);

        // 坐标刻度：左=百分比，右=温度
        TextRenderer.DrawText(g, "100%", Font, new Rectangle(0, main.Y - Si(6), Si(42), Si(14)), Color.FromArgb(25, 127, 59), TextFormatFlags.Right);
        TextRenderer.DrawText(g, "50%", Font, new Rectangle(0, main.Y + main.Height / 2 - Si(7), Si(42), Si(14)), Color.FromArgb(143, 181, 156), TextFormatFlags.Right);
        TextRenderer.DrawText(g, "0%", Font, new Rectangle(0, main.Bottom - Si(8), Si(42), Si(14)), Color.FromArgb(25, 127, 59), TextFormatFlags.Right);
        // Shows the possibly widened range, matching MapTemp.
        TextRenderer.DrawText(g, fmt(tMax) + "℃", Font, new Rectangle(area.Right - Si(46), main.Y - Si(6), Si(46), Si(14)), Color.FromArgb(192, 134, 42), TextFormatFlags.Right);
        TextRenderer.DrawText(g, fmt(tMin) + "℃", Font, new Rectangle(area.Right - Si(46), main.Bottom - Si(8), Si(46), Si(14)), Color.FromArgb(192, 134, 42), TextFormatFlags.Right);

        // 重量带：分隔线 + 单位与上下限刻度（仅重量系列可见时）
        if (_vis[2])
        {
            using (var wp = new Pen(Color.FromArgb(232, 238, 234)))
                g.DrawLine(wp, area.X, band.Y - Si(6), area.Right, band.Y - Si(6));
            string wLbl = Lang.X("重量 g", "Weight g", "Вес г", "중량 g", "Peso g", "重量 g");
            TextRenderer.DrawText(g, wLbl, Font, new Rectangle(0, band.Y + band.Height / 2 - Si(7), Si(42), Si(14)), Color.FromArgb(43, 108, 176), TextFormatFlags.Right);
            // These limits include the 0.025 g widening, matching MapWeight.
            TextRenderer.DrawText(g, wMax.ToString("0.000") + "g", Font, new Rectangle(area.Right - Si(58), band.Y + Si(1), Si(56), Si(13)), Color.FromArgb(43, 108, 176), TextFormatFlags.Right);
            TextRenderer.DrawText(g, wMin.ToString("0.000") + "g", Font, new Rectangle(area.Right - Si(58), band.Bottom - Si(14), Si(56), Si(13)), Color.FromArgb(43, 108, 176), TextFormatFlags.Right);
        }

        // ---- 时间轴 ----
        if (timeAxis)
        {
            float totalSec = t1 - t0;
            int[] niceSec = { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 1200, 1800, 3600, 7200 };
            float targetSec = 7200;
            foreach (int cand in niceSec)
            {
                // Takes the smallest step giving at most eight intervals. E.g. a 300 s window: 30
                // gives 10, so 60 is chosen and gives 5.
                if (totalSec / cand <= 8) { targetSec = cand; break; }
            }
            using (var tp = new Pen(Color.FromArgb(226, 234, 228)))
            using (var en = new SolidBrush(Color.FromArgb(138, 148, 143)))
            {
                // Ticks fall on multiples of the step. E.g. t0 130 with step 60 puts the first
                // tick at 180.
                float first = (float)Math.Ceiling(t0 / targetSec) * targetSec;
                // The 0.01 margin keeps a tick exactly at t1 despite float rounding.
                for (float tx = first; tx <= t1 + 0.01f; tx += targetSec)
                {
                    float px = area.X + area.Width * (tx - t0) / (t1 - t0);
                    g.DrawLine(tp, px, area.Y, px, area.Bottom);
                    string lbl = FmtT(tx);
                    // Centred with Graphics measurement because the label is drawn with
                    // DrawString.
                    g.DrawString(lbl, Font, en, px - g.MeasureString(lbl, Font).Width / 2, area.Bottom + S(3));
                }
            }
            string axisLbl = Lang.X("时间", "Time", "Время", "시간", "Tiempo", "時間");
            TextRenderer.DrawText(g, axisLbl, Font, new Rectangle(0, area.Bottom + Si(2), Si(42), Si(14)), Color.FromArgb(138, 148, 143), TextFormatFlags.Right);
        }
    }
}

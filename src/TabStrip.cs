using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PuttyTab;

/// <summary>标签条上一个点落在哪个部件上。None 是空白处（标题栏拖动区）。</summary>
internal enum TabHit
{
    None,
    Tab,
    TabClose,
    Plus,
    Minimize,
    Maximize,
    Close,
}

/// <summary>自绘标题栏右侧窗口按钮发出的命令。</summary>
internal enum SysCommand
{
    Minimize,
    Restore,
    Close,
}

/// <summary>
/// 自绘标签条兼标题栏：标签（标题和 ×，锁定的标签用锁形标记代替 ×）、最后一个标签后的「+」，
/// 以及右侧的最小化、最大化/还原、关闭三个按钮。空白处按下可拖动窗口，双击切换最大化。
/// 所有尺寸按 96 DPI 的逻辑像素设计，经 <see cref="Dpi"/> 换算。
/// </summary>
internal sealed class TabStrip : Control
{
    private static readonly Color BarColor = Color.FromArgb(228, 232, 238);
    private static readonly Color TextColor = Color.FromArgb(40, 46, 56);
    private static readonly Color MutedColor = Color.FromArgb(150, 156, 166);

    private IReadOnlyList<string> _titles = [];
    private IReadOnlyList<bool> _locked = [];
    private int _active = -1;
    private bool _maximized;
    private readonly Font _font = Dpi.UiFont(9f);

    public event Action<int>? TabSelected;
    public event Action<int>? TabClosed;
    public event Action<int>? TabLockToggled;
    public event Action? PlusClicked;
    public event Action? CloseBlocked;
    public event Action? CaptionDragRequested;
    public event Action? CaptionDoubleClicked;
    public event Action<SysCommand>? SysClicked;

    /// <summary>为 false 时（有锁定的标签）关闭按钮灰显，点击只发 CloseBlocked。</summary>
    public bool CloseEnabled { get; private set; } = true;

    public TabStrip()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = BarColor;
        Height = 40;
    }

    public void SetState(IReadOnlyList<string> titles, IReadOnlyList<bool> locked, int active, bool maximized, bool closeEnabled)
    {
        _titles = titles;
        _locked = locked;
        _active = active;
        _maximized = maximized;
        CloseEnabled = closeEnabled;
        Invalidate();
    }

    /// <summary>DPI 变化后重绘；各部件的尺寸每次都按当前 DPI 现算。</summary>
    public void Recalculate() => Invalidate();

    private int Px(int value) => Dpi.Px(this, value);

    private int SysWidth => Px(46);

    /// <summary>标签宽度：在 80～200 逻辑像素之间平分剩余空间（留出「+」和一段拖动区）。</summary>
    private int TabWidth
    {
        get
        {
            if (_titles.Count == 0) return 0;
            int room = Width - 3 * SysWidth - Px(8) - Px(100);
            return Math.Max(Px(80), Math.Min(Px(200), room / _titles.Count));
        }
    }

    private Rectangle TabRectangle(int index) =>
        new(Px(8) + index * TabWidth, Px(6), TabWidth, Height - Px(6));

    public Rectangle CloseRectangle(int index)
    {
        var tab = TabRectangle(index);
        int size = Px(18);
        return new Rectangle(tab.Right - Px(8) - size, tab.Top + (tab.Height - size) / 2, size, size);
    }

    public Rectangle PlusRectangle
    {
        get
        {
            int size = Px(28);
            return new Rectangle(Px(8) + _titles.Count * TabWidth + Px(6), Px(6) + (Height - Px(6) - size) / 2, size, size);
        }
    }

    private Rectangle SysRectangle(int index) => new(Width - SysWidth * (3 - index), 0, SysWidth, Height);

    private bool IsLocked(int index) => index < _locked.Count && _locked[index];

    /// <summary>锁定标签的 × 位置算作标签本身，所以不会触发关闭。</summary>
    public TabHit Hit(Point point, out int index)
    {
        index = -1;
        if (SysRectangle(0).Contains(point)) return TabHit.Minimize;
        if (SysRectangle(1).Contains(point)) return TabHit.Maximize;
        if (SysRectangle(2).Contains(point)) return TabHit.Close;
        if (PlusRectangle.Contains(point)) return TabHit.Plus;
        for (int i = 0; i < _titles.Count; i++)
        {
            if (!TabRectangle(i).Contains(point)) continue;
            index = i;
            return CloseRectangle(i).Contains(point) && !IsLocked(i) ? TabHit.TabClose : TabHit.Tab;
        }
        return TabHit.None;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // 双击的第二次按下由 OnMouseDoubleClick 处理。
        if (e.Button != MouseButtons.Left || e.Clicks > 1) return;
        switch (Hit(e.Location, out int index))
        {
            case TabHit.Tab when !(IsLocked(index) && CloseRectangle(index).Contains(e.Location)):
                TabSelected?.Invoke(index);
                break;
            case TabHit.Tab:   // 锁定标签的锁形标记：照常请求关闭，由 MainForm 拒绝并提示
            case TabHit.TabClose:
                TabClosed?.Invoke(index);
                break;
            case TabHit.Plus:
                PlusClicked?.Invoke();
                break;
            case TabHit.Minimize:
                SysClicked?.Invoke(SysCommand.Minimize);
                break;
            case TabHit.Maximize:
                SysClicked?.Invoke(SysCommand.Restore);
                break;
            case TabHit.Close:
                if (CloseEnabled) SysClicked?.Invoke(SysCommand.Close);
                else CloseBlocked?.Invoke();
                break;
            default:
                CaptionDragRequested?.Invoke();
                break;
        }
    }

    /// <summary>双击标签切换锁定；双击空白处切换最大化。</summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button != MouseButtons.Left) return;
        TabHit hit = Hit(e.Location, out int index);
        if (hit == TabHit.Tab) TabLockToggled?.Invoke(index);
        else if (hit == TabHit.None) CaptionDoubleClicked?.Invoke();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(TextColor, Math.Max(1f, Px(1) * 1.2f));
        using var muted = new Pen(MutedColor, pen.Width);

        for (int i = 0; i < _titles.Count; i++)
        {
            var tab = TabRectangle(i);
            if (i == _active)
            {
                using var white = new SolidBrush(Color.White);
                g.FillRectangle(white, tab);
            }
            else if (i + 1 != _active)
            {
                g.DrawLine(muted, tab.Right - 1, tab.Top + Px(8), tab.Right - 1, tab.Bottom - Px(8));
            }
            var close = CloseRectangle(i);
            var text = new Rectangle(tab.Left + Px(12), tab.Top, close.Left - tab.Left - Px(16), tab.Height);
            TextRenderer.DrawText(g, _titles[i], _font, text, TextColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (IsLocked(i)) DrawLock(g, pen, close);
            else DrawCross(g, pen, Rectangle.Inflate(close, -Px(5), -Px(5)));
        }

        var plus = Rectangle.Inflate(PlusRectangle, -Px(8), -Px(8));
        g.DrawLine(pen, plus.Left, plus.Top + plus.Height / 2, plus.Right, plus.Top + plus.Height / 2);
        g.DrawLine(pen, plus.Left + plus.Width / 2, plus.Top, plus.Left + plus.Width / 2, plus.Bottom);

        int mark = Px(10);
        Rectangle Glyph(int index)
        {
            var r = SysRectangle(index);
            return new Rectangle(r.Left + (r.Width - mark) / 2, r.Top + (r.Height - mark) / 2, mark, mark);
        }
        var min = Glyph(0);
        g.DrawLine(pen, min.Left, min.Top + mark / 2, min.Right, min.Top + mark / 2);
        var max = Glyph(1);
        if (_maximized)
        {
            int step = Px(2);
            g.DrawRectangle(pen, max.Left, max.Top + step, mark - step, mark - step);
            g.DrawLines(pen, [new Point(max.Left + step, max.Top + step), new Point(max.Left + step, max.Top),
                              new Point(max.Right, max.Top), new Point(max.Right, max.Bottom - step), new Point(max.Right - step, max.Bottom - step)]);
        }
        else
        {
            g.DrawRectangle(pen, max);
        }
        DrawCross(g, CloseEnabled ? pen : muted, Glyph(2));
    }

    private static void DrawCross(Graphics g, Pen pen, Rectangle r)
    {
        g.DrawLine(pen, r.Left, r.Top, r.Right, r.Bottom);
        g.DrawLine(pen, r.Left, r.Bottom, r.Right, r.Top);
    }

    /// <summary>锁形标记：下半是锁体，上半是锁梁。</summary>
    private static void DrawLock(Graphics g, Pen pen, Rectangle r)
    {
        var body = new Rectangle(r.Left + r.Width / 5, r.Top + r.Height * 9 / 20, r.Width * 3 / 5, r.Height * 2 / 5);
        using var fill = new SolidBrush(pen.Color);
        g.FillRectangle(fill, body);
        int left = body.Left + body.Width / 6, right = body.Right - body.Width / 6, top = r.Top + r.Height / 8;
        g.DrawArc(pen, left, top, right - left, body.Height, 180, 180);
        g.DrawLine(pen, left, top + body.Height / 2, left, body.Top);
        g.DrawLine(pen, right, top + body.Height / 2, right, body.Top);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _font.Dispose();
        base.Dispose(disposing);
    }
}

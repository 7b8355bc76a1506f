/*
 * Runs a borderless window that hosts embedded terminal sessions behind a custom-drawn tab strip,
 * with a start page for saved connections. Events from the tab strip, the start page and menu
 * clicks lead into OpenAsync, Activate, CloseAt and RemoveSession. These keep _open and _active in
 * step, then push titles, lock flags and the active index back to the strip through UpdateTabs.
 * Both pages share the area under a fixed-height bar, and only one is visible at a time. Because
 * the native frame is gone, WndProc supplies the resize edges, the caption double-click and DPI
 * handling, and locked tabs block both closing a tab and closing the window.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PuttyTab;

internal sealed class MainForm : Form
{
    /// <summary>
    /// WndProc scales this resize band by the window DPI and keeps it at least 3 pixels; at 144
    /// DPI, Math.Round(6 * 1.5) gives 9 pixels.
    /// </summary>
    private const float BorderResizeGapDip = 6f;

    private readonly AppConfig _config;

    private readonly TabStrip _tabs;
    private readonly StartPage _start;
    private readonly Panel _host;

    /// <summary>
    /// Sessions in tab order; tab i in the strip is _open[i].
    /// </summary>
    private readonly List<EmbeddedSession> _open = new();
    /// <summary>
    /// Index into _open of the shown session, or -1 when the start page is shown because nothing is
    /// open.
    /// </summary>
    private int _active = -1;
    /// <summary>
    /// Set while OpenAsync awaits a session start; any open request arriving meanwhile is dropped,
    /// not queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once the form starts closing; it stops new opens, edge hit-testing and session exit
    /// callbacks.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Makes the DPI-scaled initial size and centering happen only on the first ApplyDpiAll, so a
    /// later DPI change does not reset a size the user chose.
    /// </summary>
    private bool _sized;
    private readonly ToolTip _hint = new()
    {
        AutomaticDelay = 200,
        InitialDelay = 100,
        AutoPopDelay = 2200,
    };

    // 过滤标题栏双击在原生消息与自绘标题栏两处重复触发时的二次切换。
    private long _lastToggleTick = -1000;

    public MainForm()
    {
        // Scaling is done by hand with Dpi.Factor in ApplyDpiAll rather than by WinForms.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;   // 标题栏自绘，见 WndProc
        StartPosition = FormStartPosition.CenterScreen;
        Text = "PuttyTab";
        BackColor = Color.White;
        ClientSize = new Size(1000, 640);
        MinimumSize = new Size(620, 420);
        DoubleBuffered = true;

        // The config must be loaded here, because the start page and the plus menu read
        // _config.Sessions.
        _config = ConfigStore.Load();

        _tabs = new TabStrip { Dock = DockStyle.None, Location = Point.Empty };
        _tabs.TabSelected += Activate;
        _tabs.TabClosed += CloseAt;
        _tabs.TabLockToggled += ToggleLock;
        _tabs.PlusClicked += ShowPlusMenu;
        _tabs.SysClicked += OnSysCommand;
        _tabs.CloseBlocked += ShowLockedHint;
        _tabs.CaptionDragRequested += BeginCaptionDrag;
        _tabs.CaptionDoubleClicked += ToggleMaximizeOnce;

        _start = new StartPage { Dock = DockStyle.None };
        // The task is discarded because OpenAsync catches and reports its own exceptions.
        _start.OpenRequested += item => _ = OpenAsync(item);
        _start.AddRequested += AddSession;
        _start.EditRequested += EditSession;
        _start.DeleteRequested += DeleteSession;
        _start.SettingsRequested += ChoosePutty;

        _host = new Panel { Dock = DockStyle.None, BackColor = Color.White, Visible = false };
        // Embedded session windows must follow the host panel's size, so every host resize resizes
        // them all.
        _host.Resize += (_, _) => ResizeAll();

        // Child bounds come from LayoutAll, and stacking order is set later by the BringToFront
        // calls in ShowStartPage and ShowTerminalPage.
        Controls.Add(_host);
        Controls.Add(_start);
        Controls.Add(_tabs);

        // Runs after the handle exists, so the real monitor DPI and window rect can be read.
        Shown += (_, _) =>
        {
            ApplyDpiAll();  // 用真实 DPI 定尺寸/边距（初建时的 Dpi.Factor 可能是默认 96）
            _start.SetSessions(_config.Sessions);
            UpdateTabs();
            ShowStartPage();
        };
    }

    private void ApplyDpiAll()
    {
        var f = Dpi.Factor(this);
        if (!_sized)
        {
            _sized = true;
            // With a factor of 1.5 the client area becomes 1500 x 960.
            ClientSize = new Size((int)Math.Round(1000f * f), (int)Math.Round(640f * f));
            CenterToScreen();
        }
        var ratio = PhysicalPerLogical();
        // The scaled minimum is divided by the window-to-client width ratio: with factor 1.5 and
        // ratio 1 it is 930 x 630, and with ratio 1.5 it stays 620 x 420.
        MinimumSize = new Size((int)Math.Round(620f * f / ratio), (int)Math.Round(420f * f / ratio));
        // Runs after the resize so a scaled-up window never exceeds 90% of the screen.
        FitToScreen();
        _tabs.Recalculate();
        _start.ApplyDpi();
        // Layout runs after the strip and start page have remeasured for the new DPI, so the bar
        // height and page bounds use the new values.
        LayoutAll();
        ResizeAll();
    }

    /// <summary>窗口物理宽度与客户区宽度之比；取不到或不合理时为 1。</summary>
    private float PhysicalPerLogical()
    {
        if (!IsHandleCreated || ClientSize.Width <= 0) return 1f;
        if (!NativeMethods.GetWindowRect(Handle, out var r)) return 1f;
        var w = r.Right - r.Left;
        if (w <= 0) return 1f;
        var ratio = (float)w / ClientSize.Width;
        // A ratio outside (0, 8] counts as unusable and gives 1; a 1500-pixel window over a
        // 1000-pixel client gives 1.5.
        return ratio > 0f && ratio <= 8f ? ratio : 1f;
    }

    /// <summary>窗口大小按屏幕 90% 上限钳制。</summary>
    private void FitToScreen()
    {
        // Only a normal window is capped, because the system sets the bounds when the window is
        // minimized or maximized.
        if (!IsHandleCreated || WindowState != FormWindowState.Normal) return;
        NativeMethods.GetScreenSize(out var screenW, out var screenH);
        if (screenW <= 0 || screenH <= 0) return;
        if (!NativeMethods.GetWindowRect(Handle, out var r)) return;
        int w = r.Right - r.Left, h = r.Bottom - r.Top;
        // On a 1920 x 1080 screen the window is capped at 1728 x 972, and each dimension is only
        // ever reduced.
        int newW = Math.Min(w, (int)(screenW * 0.9)), newH = Math.Min(h, (int)(screenH * 0.9));
        if (newW == w && newH == h) return;
        // This only resizes, and CenterToScreen then recenters the smaller window.
        NativeMethods.SetWindowPos(Handle, IntPtr.Zero, 0, 0, newW, newH,
            NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
        CenterToScreen();
    }

    private void LayoutAll()
    {
        // The bar is 40 DIP; the remaining height is clamped at 0 so a very short client area
        // never gives a negative height.
        var bar = Dpi.Px(this, 40);
        var rest = Math.Max(0, ClientSize.Height - bar);
        _tabs.SetBounds(0, 0, ClientSize.Width, bar);
        _start.SetBounds(0, bar, ClientSize.Width, rest);
        // Both pages get identical bounds, so switching pages needs only a visibility change.
        _host.SetBounds(0, bar, ClientSize.Width, rest);
        ResizeAll();
    }

    private void ResizeAll()
    {
        foreach (var s in _open) s.Resize();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Setting ClientSize in the constructor raises OnResize before _tabs is assigned, so
        // layout waits until the controls exist.
        if (_tabs == null) return;
        LayoutAll();
        UpdateTabs();
    }

    protected override void WndProc(ref Message m)
    {
        // Edge hit-testing applies only to a normal window, since a maximized one has no resize
        // border.
        if (m.Msg == NativeMethods.WM_NCHITTEST && WindowState == FormWindowState.Normal && !_closing && _tabs != null)
        {
            var screen = unchecked((int)m.LParam.ToInt64());
            // LParam packs screen x and y as signed 16-bit values; casting through short keeps the
            // negative coordinates of monitors left of or above the primary.
            int x = unchecked((short)(screen & 0xFFFF)), y = unchecked((short)((screen >> 16) & 0xFFFF));
            if (NativeMethods.GetWindowRect(Handle, out var r))
            {
                // Only the vertical position is tested, so the whole height of the tab strip stays
                // free for its buttons and caption drag.
                bool inTabs = _tabs.IsHandleCreated && NativeMethods.GetWindowRect(_tabs.Handle, out var tr)
                              && y >= tr.Top && y < tr.Bottom;
                if (!inTabs)
                {
                    uint dpi = NativeMethods.GetDpiForWindow(Handle);
                    int g = Math.Max(3, (int)Math.Round(BorderResizeGapDip * (dpi / 96f)));
                    // Right and Bottom are exclusive, hence <= on those sides: with g = 9 each
                    // band is exactly 9 pixels wide.
                    bool left = x - r.Left < g, right = r.Right - x <= g;
                    bool top = y - r.Top < g, bottom = r.Bottom - y <= g;
                    int ht = 0;
                    // Corners are tested first, so where two bands overlap a diagonal resize wins.
                    if (top && left) ht = NativeMethods.HTTOPLEFT;
                    else if (top && right) ht = NativeMethods.HTTOPRIGHT;
                    else if (bottom && left) ht = NativeMethods.HTBOTTOMLEFT;
                    else if (bottom && right) ht = NativeMethods.HTBOTTOMRIGHT;
                    else if (left) ht = NativeMethods.HTLEFT;
                    else if (right) ht = NativeMethods.HTRIGHT;
                    else if (top) ht = NativeMethods.HTTOP;
                    else if (bottom) ht = NativeMethods.HTBOTTOM;
                    // When no band is hit, the message falls through to the base handler.
                    if (ht != 0) { m.Result = (IntPtr)ht; return; }
                }
            }
        }
        else if (m.Msg == NativeMethods.WM_NCLBUTTONDBLCLK && m.WParam.ToInt32() == NativeMethods.HTCAPTION)
        {
            // This goes through the debounced toggle because the tab strip's CaptionDoubleClicked
            // can report the same double-click.
            ToggleMaximizeOnce();
            return;   // 不交还 DefWindowProc，由自绘逻辑切换最大化
        }
        else if (m.Msg == NativeMethods.WM_DPICHANGED)
        {
            // 先让 .NET 完成自己的 DPI 处理，再按新 DPI 重新定尺寸和布局。
            base.WndProc(ref m);
            // BeginInvoke defers the resize until the DPI message and the window's new bounds are
            // fully handled.
            BeginInvoke(new Action(ApplyDpiAll));
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>自绘标题栏的拖动：把活动交给原生 move loop。</summary>
    private void BeginCaptionDrag()
    {
        if (WindowState != FormWindowState.Normal || !IsHandleCreated) return;
        // Capture is released from the tab strip first, then a fake caption button-down hands the
        // drag to Windows' own move loop.
        NativeMethods.ReleaseCapture();
        NativeMethods.SendMessage(Handle, NativeMethods.WM_NCLBUTTONDOWN, (IntPtr)NativeMethods.HTCAPTION, IntPtr.Zero);
    }

    private void ShowStartPage()
    {
        // Sessions are hidden but keep running, and their tabs stay.
        foreach (var s in _open) s.Hide();
        _host.Visible = false;
        _start.Visible = true;
        _start.BringToFront();
        // The strip is raised last so it stays above whichever page is in front.
        _tabs.BringToFront();
        LayoutAll();
        UpdateTabs();
    }

    private void ShowTerminalPage()
    {
        _start.Visible = false;
        _host.Visible = true;
        _host.BringToFront();
        _tabs.BringToFront();
        LayoutAll();
    }

    private void UpdateTabs()
    {
        // The last argument enables the window close button only while no tab is locked.
        _tabs.SetState(_open.Select(s => s.Title).ToList(),
                       _open.Select(s => s.Locked).ToList(),
                       _active,
                       WindowState == FormWindowState.Maximized,
                       !HasLockedTabs());
    }

    private async Task OpenAsync(SessionItem item)
    {
        if (_busy || _closing) return;
        _busy = true;
        try
        {
            // The session's window is parented to the host panel's handle.
            var session = await EmbeddedSession.StartAsync(_config, item, _host.Handle);
            // The handler captures the session object, not its index, because indexes shift as
            // tabs close.
            session.WindowClosed += () => OnSessionExited(session);
            _open.Add(session);
            // A new session is appended and becomes the active tab.
            _active = _open.Count - 1;
            ShowTerminalPage();
            Activate(_active);
        }
        catch (Exception ex)
        {
            Program.Log(ex);
            MessageBox.Show(this, ex.Message, "PuttyTab", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // A failed start with no open tabs returns to the start page; otherwise the current
            // tab stays shown.
            if (_open.Count == 0) ShowStartPage();
        }
        finally
        {
            // Cleared in finally so a failed start does not block later opens.
            _busy = false;
        }
    }

    private void Activate(int index)
    {
        if (index < 0 || index >= _open.Count) return;
        // Every other session is hidden before the chosen one is shown and focused.
        for (var i = 0; i < _open.Count; i++)
            if (i != index) _open[i].Hide();
        _active = index;
        ShowTerminalPage();
        _open[index].Focus();
        UpdateTabs();
    }

    private void CloseAt(int index)
    {
        // A locked tab only shows the hint; an out-of-range index reaches RemoveSession, which
        // ignores it.
        if (index >= 0 && index < _open.Count && _open[index].Locked)
        {
            ShowLockedHint();
            return;
        }

        RemoveSession(index, closeProcess: true);
    }

    private bool HasLockedTabs() => _open.Any(s => s.Locked);

    private void ToggleLock(int index)
    {
        if (index < 0 || index >= _open.Count) return;
        _open[index].Locked = !_open[index].Locked;

        UpdateTabs();

        ShowHint(_open[index].Locked
                ? "标签已锁定：× 和右上角关闭按钮已禁用，再次双击可解锁"
                : "标签已解锁", 1700);
    }

    /// <summary>提示有标签被锁定、不能关闭。</summary>
    private void ShowLockedHint()
    {
        var n = _open.Count(s => s.Locked);
        ShowHint($"有 {n} 个标签已锁定，不能关闭。\r\n双击该标签可解除锁定。", 2200);
    }

    /// <summary>在标签条上当前指针附近弹出提示气泡。</summary>
    private void ShowHint(string text, int duration)
    {
        var p = _tabs.PointToClient(Cursor.Position);
        // The bubble is kept at least 4 px from the left and 230 px from the right edge; in a
        // 1000-wide strip a pointer at x 990 gives 770.
        var x = Math.Min(Math.Max(p.X + 12, 4), Math.Max(4, _tabs.Width - 230));
        // y may run to 6 px below the strip's height, so the bubble can sit just under the bar.
        var y = Math.Min(Math.Max(p.Y + 18, 4), _tabs.Height + 6);
        _hint.Show(text, _tabs, x, y, duration);
    }

    private void OnSessionExited(EmbeddedSession session)
    {
        if (_closing || IsDisposed) return;
        try
        {
            // Removal is marshalled onto the UI thread; if the handle is already gone BeginInvoke
            // throws InvalidOperationException, which is swallowed.
            BeginInvoke(new Action(() =>
            {
                // If CloseAt already removed the tab, i is -1 and only the process handle is
                // released.
                var i = _open.IndexOf(session);
                if (i >= 0) RemoveSession(i, closeProcess: false);
                // The process has exited, whether closed from its tab or on its own, so its handle
                // is released here.
                session.Process.Dispose();
            }));
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// closeProcess is true for a user close, which must end the process, and false for an exit
    /// notice, where it is already gone.
    /// </summary>
    private void RemoveSession(int index, bool closeProcess)
    {
        if (index < 0 || index >= _open.Count) return;
        if (closeProcess && _open[index].Locked) return;

        var removed = _open[index];
        _open.RemoveAt(index);
        if (closeProcess) removed.Close();

        if (_open.Count == 0)
        {
            _active = -1;
            ShowStartPage();
            _start.FocusList();
        }
        else
        {
            // Min picks the tab that slid into the removed slot, or the new last tab: closing
            // index 2 of 3 activates index 1.
            _active = Math.Min(index, _open.Count - 1);
            Activate(_active);
        }
        UpdateTabs();
    }

    /// <summary>
    /// 「+」菜单：按分组列出已保存的连接。</summary>
    private void ShowPlusMenu()
    {
        // A new menu is built on each click, so it always reflects the current saved sessions.
        var menu = new ContextMenuStrip
        {
            Font = Dpi.UiFont(9f)
        };
        menu.RenderMode = ToolStripRenderMode.System;
        menu.ShowImageMargin = false;
        var bold = Dpi.UiFont(9f, true);
        // A clicked item's Click can come after Closed, so the menu, its items and both fonts are
        // released from the message queue, once that click has been handled.
        menu.Closed += (_, _) => BeginInvoke(new Action(() =>
        {
            var font = menu.Font;
            menu.Dispose();
            font.Dispose();
            bold.Dispose();
        }));

        // Blank or whitespace groups share the key "", which sorts first; keys are trimmed and
        // ordered case-insensitively, but grouping itself is case-sensitive.
        var groups = _config.Sessions
            .GroupBy(s => string.IsNullOrWhiteSpace(s.Group) ? "" : s.Group.Trim())
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        if (_config.Sessions.Count == 0)
        {
            var none = new ToolStripMenuItem("（还没有保存的连接）") { Enabled = false };
            menu.Items.Add(none);
        }
        else
            foreach (var g in groups)
            {
                // Group headers and trailing separators appear only when there is more than one
                // group.
                if (groups.Count > 1)
                {
                    var header = new ToolStripMenuItem(g.Key.Length == 0 ? "未分组" : g.Key)
                    {
                        Enabled = false,
                        Font = bold,
                        ForeColor = Color.FromArgb(0x2f, 0x6f, 0xd0),
                    };
                    menu.Items.Add(header);
                }
                foreach (var s in g)
                {
                    var mi = new ToolStripMenuItem(s.Name + "    " + s.EndPoint);
                    // Each handler captures its own loop variable, so each item opens its own
                    // session.
                    mi.Click += (_, _) => _ = OpenAsync(s);
                    menu.Items.Add(mi);
                }
                if (groups.Count > 1) menu.Items.Add(new ToolStripSeparator());
            }

        menu.Items.Add(new ToolStripSeparator());
        var go = new ToolStripMenuItem("返回连接列表 / 管理连接…");
        go.Click += (_, _) => ShowStartPage();
        menu.Items.Add(go);

        var rect = _tabs.PlusRectangle;
        menu.Show(_tabs, new Point(rect.Left, rect.Bottom), ToolStripDropDownDirection.BelowRight);
    }

    /// <summary>自绘标题栏的窗口按钮：与渲染彻底独立，不走原生 SC_*。</summary>
    private void OnSysCommand(SysCommand command)
    {
        switch (command)
        {
            case SysCommand.Minimize:
                WindowState = FormWindowState.Minimized;
                break;
            // Restore toggles in both directions, maximizing from normal and restoring from
            // maximized.
            case SysCommand.Restore:
                ToggleMaximize();
                break;
            case SysCommand.Close:
                if (HasLockedTabs())
                {
                    ShowLockedHint();
                    return;
                }
                Close();
                break;
        }
    }

    /// <summary>
    ///   标题栏双击切换最大化 / 还原；过滤短时间内的双重调用。</summary>
    private void ToggleMaximizeOnce()
    {
        // The Stopwatch timestamp is converted to milliseconds; the -1000 initial value lets the
        // first call through.
        var now = System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
        // Any second call within 350 ms is ignored, so one double-click cannot maximize and then
        // restore.
        if (now - _lastToggleTick < 350) return;
        _lastToggleTick = now;
        ToggleMaximize();
    }

    private void ToggleMaximize()
    {
        if (WindowState == FormWindowState.Maximized)
            WindowState = FormWindowState.Normal;
        else
        {
            // The borderless window is capped to the current monitor's working area, so a
            // maximized window leaves the taskbar uncovered.
            MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
            WindowState = FormWindowState.Maximized;
        }
        LayoutAll();
        UpdateTabs();
    }

    private void RefreshStartPage()
    {
        // The config is saved to disk before the list is rebuilt from it.
        ConfigStore.Save(_config);
        _start.SetSessions(_config.Sessions);
    }

    private void AddSession()
    {
        using var dlg = new SessionEditForm(null);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _config.Sessions.Add(dlg.Result);
        RefreshStartPage();
        // A newly added session is opened at once.
        _ = OpenAsync(dlg.Result);
    }

    private void EditSession()
    {
        var s = _start.Selected;
        if (s == null) return;
        var index = _config.Sessions.IndexOf(s);
        if (index < 0) return;
        // The dialog edits a clone, so cancelling leaves the stored entry unchanged; the index
        // found earlier gets the result.
        using var dlg = new SessionEditForm(s.Clone());
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _config.Sessions[index] = dlg.Result;
        RefreshStartPage();
    }

    private void DeleteSession()
    {
        var s = _start.Selected;
        if (s == null) return;
        if (MessageBox.Show(this, $"确定删除「{s.Name}」吗？", "PuttyTab",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _config.Sessions.Remove(s);
        RefreshStartPage();
    }

    private void ChoosePutty()
    {
        // The current path only sets the dialog's starting folder.
        var current = PuttyLocator.Resolve(_config) ?? "";
        using var dlg = new OpenFileDialog
        {
            Title = "选择官方 putty.exe（也可以直接把它放到本程序目录）",
            Filter = "putty.exe|putty.exe|可执行文件 (*.exe)|*.exe",
            CheckFileExists = true,
            FileName = "putty.exe"
        };
        if (!string.IsNullOrEmpty(current))
            dlg.InitialDirectory = Path.GetDirectoryName(current) ?? "";

        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _config.PuttyPath = dlg.FileName;
        ConfigStore.Save(_config);
        MessageBox.Show(this, "已设置 putty.exe：\r\n" + dlg.FileName + "\r\n\r\n配置文件：" + ConfigStore.FilePath,
                        "PuttyTab", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only user-initiated closes are cancelled; closes for other reasons go ahead despite
        // locked tabs.
        if (HasLockedTabs() && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            ShowLockedHint();
            // The base method still runs so FormClosing handlers see the cancelled event.
            base.OnFormClosing(e);
            return;
        }

        // Set before the sessions are closed so their exit callbacks return early.
        _closing = true;
        // A snapshot is iterated, so the loop does not run over the live list.
        foreach (var s in _open.ToArray()) s.Close();
        base.OnFormClosing(e);
    }
}

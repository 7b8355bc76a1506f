/*
 * Launches putty.exe for one SessionItem, waits for its window and places that window inside a
 * host window. StartAsync is the only constructor path: it resolves the executable with
 * PuttyLocator, builds the command line, polls for the process's window and then calls Attach.
 * Attach reparents the window and calls Show, which runs the layout. ApplyLayout moves the window
 * so that its measured client area fills the host minus a DPI-scaled padding, then clips off the
 * frame with a window region. WindowClosed comes from the process's Exited event, so handlers may
 * run off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace PuttyTab;

/// <summary>
/// 一次 PuTTY 会话：启动 putty.exe（-load 或 -ssh/-telnet），找到它的主窗口，去掉原生标题栏/菜单/边框，
/// 把它压进右侧展示区。PuTTY 的 session 配置（终端类型、字体、回滚等）都保存在它自己的注册表里，
/// 完整保留一切高级特性。
/// </summary>
internal sealed class EmbeddedSession
{
    /// <summary>
    /// The host window whose client rectangle every layout pass measures.
    /// </summary>
    private readonly IntPtr _host;
    private readonly AppConfig _config;
    /// <summary>
    /// Stays false until Attach has run, so an early Resize call does nothing.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// Makes Close run its kill attempt at most once.
    /// </summary>
    private bool _closed;

    public string Title { get; }
    public IntPtr WindowHandle { get; private set; }
    public Process Process { get; }
    public bool Locked { get; set; }

    /// <summary>
    /// Raised from Process.Exited, which fires on a thread-pool thread unless a synchronizing
    /// object is set.
    /// </summary>
    public event Action? WindowClosed;

    private EmbeddedSession(Process process, IntPtr hwnd, string title, IntPtr host, AppConfig config)
    {
        Process = process;
        WindowHandle = hwnd;
        Title = title;
        _host = host;
        _config = config;
    }

    /// <summary>
    /// Throws InvalidOperationException when putty.exe cannot be found, does not start, or shows no
    /// window in time; a caught session is already attached and shown.
    /// </summary>
    public static async Task<EmbeddedSession> StartAsync(AppConfig config, SessionItem item, IntPtr host)
    {
        string? puttyPath = PuttyLocator.Resolve(config);
        if (puttyPath == null)
            throw new InvalidOperationException("找不到 putty.exe。请把官方 putty.exe 放到本程序同目录，或在「设置」里指定路径。");

        var psi = new ProcessStartInfo
        {
            FileName = puttyPath,
            Arguments = BuildArguments(item),
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(puttyPath) ?? AppContext.BaseDirectory
        };
        Process process = Process.Start(psi) ?? throw new InvalidOperationException("putty.exe 启动失败。");

        IntPtr puttyWindow = IntPtr.Zero;
        for (int i = 0; i < 120; i++)       // 最多等 12 秒
        {
            await Task.Delay(100);
            // Breaking out here leaves puttyWindow as zero, so an early exit takes the same
            // failure path as a timeout.
            if (process.HasExited) break;   // 例如参数不对直接弹错了
            // Process.Id is an int, and the lookup takes an unsigned id.
            puttyWindow = NativeMethods.FindWindowByProcessId(unchecked((uint)process.Id));
            if (puttyWindow != IntPtr.Zero) break;
        }
        // The process is killed if still running, so no unembedded putty is left behind, and its
        // handle is released.
        if (puttyWindow == IntPtr.Zero)
        {
            try { if (!process.HasExited) process.Kill(); } catch { }
            process.Dispose();
            throw new InvalidOperationException("已启动 putty.exe，但 12 秒内没有捕获到它的窗口（可能是登录框或报错弹窗）。");
        }

        await Task.Delay(180);                       // 让 PuTTY 完成初始建窗
        var session = new EmbeddedSession(process, puttyWindow, item.Name, host, config);
        session.Attach();
        // Exited is only raised once EnableRaisingEvents is true.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => session.WindowClosed?.Invoke();
        return session;
    }

    /// <summary>
    /// 根据会话配置拼接 putty.exe 的命令行参数。
    /// 注意：通过 <c>-pw</c> 传入的密码在进程命令行中对本机其他程序可见，
    /// 这是 PuTTY 命令行接口本身的限制。
    /// </summary>
    internal static string BuildArguments(SessionItem item)
    {
        var sb = new StringBuilder();
        // A saved PuTTY session replaces the protocol, port, user, key and host switches entirely.
        // ExtraArgs and -pw are still appended after it.
        if (!string.IsNullOrWhiteSpace(item.PuttySession))
        {
            sb.Append("-load ").Append(Quote(item.PuttySession.Trim()));
        }
        else
        {
            string proto = (item.Protocol ?? "ssh").Trim().ToLowerInvariant();
            // A null, unrecognized or mistyped protocol falls through to -ssh.
            sb.Append(proto switch { "telnet" => "-telnet ", "raw" => "-raw ", "rlogin" => "-rlogin ", _ => "-ssh " });
            // A port of zero or below emits no -P, and PuTTY's own default then applies.
            if (item.Port > 0 && !(proto == "ssh" && item.Port == 22)) sb.Append("-P ").Append(item.Port).Append(' ');
            if (proto is "ssh" or "rlogin" && !string.IsNullOrWhiteSpace(item.User))
                sb.Append("-l ").Append(Quote(item.User.Trim())).Append(' ');
            if (proto == "ssh" && !string.IsNullOrWhiteSpace(item.KeyFile))
                sb.Append("-i ").Append(Quote(item.KeyFile.Trim())).Append(' ');
            sb.Append(Quote((item.Host ?? "").Trim()));
        }
        // ExtraArgs is appended without quoting so it can hold several switches, exactly as typed.
        if (!string.IsNullOrWhiteSpace(item.ExtraArgs)) sb.Append(' ').Append(item.ExtraArgs.Trim());
        if (!string.IsNullOrEmpty(item.Password)) sb.Append(" -pw ").Append(Quote(item.Password));
        return sb.ToString().Trim();
    }

    /// <summary>按 Windows 命令行规则转义反斜杠和双引号后再使用双引号包围参数。</summary>
    private static string Quote(string value)
    {
        // Backslashes are only doubled when they precede a quote or the closing quote. Example:
        // C:\a b\ becomes "C:\a b\\" and a"b becomes "a\"b".
        var sb = new StringBuilder(value.Length + 8);
        sb.Append('"');
        int pendingBackslashes = 0;
        foreach (char c in value)
        {
            if (c == '\\') pendingBackslashes++;
            else if (c == '"')
            {
                // Each pending backslash is doubled, and one more escapes the quote itself.
                sb.Append('\\', pendingBackslashes * 2 + 1);
                sb.Append('"');
                pendingBackslashes = 0;
            }
            else
            {
                sb.Append('\\', pendingBackslashes);
                sb.Append(c);
                pendingBackslashes = 0;
            }
        }
        // Trailing backslashes are doubled so the last one does not escape the closing quote.
        sb.Append('\\', pendingBackslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }

    private void Attach()
    {
        NativeMethods.MakeEmbeddedChild(WindowHandle, _host);
        // Setting this before Show matters, because Show calls Resize, which returns early while
        // _attached is false.
        _attached = true;
        Show();
    }

    /// <summary>
    /// 按当前宿主尺寸重新布局，让嵌入的 PuTTY 客户区四周留下相等且合理的边距。
    /// </summary>
    public void Resize()
    {
        if (!_attached) return;
        ApplyLayout(WindowHandle, _host, _config, out _);
    }

    /// <summary>
    /// 把嵌入的 PuTTY 窗口放进宿主客户区，使其客户区四周留下等量边距，
    /// 并用窗口区域裁掉边框（可选裁掉右侧滚动条）。
    /// </summary>
    /// <param name="info">返回本轮布局测量出来的详细结果。</param>
    /// <returns>窗口句柄和宿主尺寸是否有效。</returns>
    internal static bool ApplyLayout(IntPtr hwnd, IntPtr host, AppConfig config, out LayoutInfo info)
    {
        info = new LayoutInfo();
        // On any early false, info keeps Ok false and zero measurements.
        if (!NativeMethods.IsWindow(hwnd) || !NativeMethods.IsWindow(host)) return false;
        if (!NativeMethods.GetClientRect(host, out NativeMethods.RECT hClient)) return false;
        int hostW = hClient.Right - hClient.Left, hostH = hClient.Bottom - hClient.Top;
        // Hosts under 80 pixels in either dimension, such as a minimized or collapsed tab, leave
        // the window where it was.
        if (hostW < 80 || hostH < 80) return false;

        uint dpi = NativeMethods.GetDpiForWindow(host);
        // A DPI below 96, including 0 when the query fails, is treated as 96.
        float factor = dpi >= 96 ? dpi / 96f : 1f;
        int pad = Math.Max(0, (int)Math.Round(config.Padding * factor));
        // Example: Padding 10 at 144 DPI gives 15, but a 100-by-600 host caps it at 100 / 8 = 12.
        pad = Math.Min(pad, Math.Min(hostW, hostH) / 8);     // 页签过小时自动压缩
        int innerW = hostW - 2 * pad, innerH = hostH - 2 * pad;
        // The offset shifts the window vertically only; the inner size is unaffected.
        int topShift = config.EmbedTopOffset;
        info.Pad = pad;
        info.InnerW = innerW;
        info.InnerH = innerH;

        // 第一步：按外形的非客户区估算尺寸。这一次移动后以实测客户区为准。
        Measure(hwnd, out int ncLeft, out int ncTop, out int ncRight, out int ncBottom);
        // The frame is placed outside the padded area by negative offsets. Example: pad 10 with an
        // 8-pixel left frame puts the window's left edge at 2, so its client area starts at 10.
        int left = pad - ncLeft,
            top = pad - ncTop + topShift,
            width = innerW + ncLeft + ncRight,
            height = innerH + ncTop + ncBottom;
        NativeMethods.MoveWindow(hwnd, left, top, width, height, true);

        // 第二步：再次测量真实客户区，把误差补足成以终端区域为基准的等量边距。
        // 直接得到 pad + innerW/H，避免第一次只用猜测值带来的几像素误差。
        for (int attempt = 0; attempt < 4; attempt++)
        {
            Measure(hwnd, out ncLeft, out ncTop, out ncRight, out ncBottom);
            if (!NativeMethods.GetClientRect(hwnd, out NativeMethods.RECT actualClient)) break;
            int actualW = actualClient.Right - actualClient.Left;
            int actualH = actualClient.Bottom - actualClient.Top;
            int nextLeft = pad - ncLeft;
            int nextTop = pad - ncTop + topShift;
            // The client-area shortfall is added to the outer size. Example: innerW 800 with a
            // measured client width of 790 grows the window by 10.
            int nextW = width + (innerW - actualW);
            int nextH = height + (innerH - actualH);
            if (nextLeft == left && nextTop == top && nextW == width && nextH == height) break;
            left = nextLeft; top = nextTop; width = nextW; height = nextH;
            NativeMethods.MoveWindow(hwnd, left, top, width, height, true);
        }

        Measure(hwnd, out ncLeft, out ncTop, out ncRight, out ncBottom);
        NativeMethods.GetClientRect(hwnd, out NativeMethods.RECT lastClient);
        int clientW = lastClient.Right - lastClient.Left;
        int clientH = lastClient.Bottom - lastClient.Top;
        // HideScrollbar 为真时区域不含右侧滚动条，否则把滚动条宽度并入区域。
        int scrollW = config.HideScrollbar ? 0 : NativeMethods.ScrollBarWidth(dpi);
        // 区域以客户区左上角为起点，裁掉边框。
        bool regionOk = NativeMethods.SetWindowRegion(hwnd, ncLeft, ncTop, ncLeft + clientW + scrollW, ncTop + clientH);
        int hiddenIcons = NativeMethods.HideSmallStaticIcons(hwnd, info.Children);

        info.Ok = true;
        info.X = left; info.Y = top; info.W = width; info.H = height;
        info.NcLeft = ncLeft; info.NcTop = ncTop; info.NcRight = ncRight; info.NcBottom = ncBottom;
        info.ClientW = clientW; info.ClientH = clientH;
        // Rel values are the client rectangle's edges in host coordinates, after the top offset.
        info.RelLeft = left + ncLeft; info.RelTop = top + ncTop;
        info.RelRight = info.RelLeft + clientW; info.RelBottom = info.RelTop + clientH;
        info.RegionOk = regionOk;
        info.HiddenIcons = hiddenIcons;
        return true;
    }

    private static void Measure(IntPtr hwnd, out int left, out int top, out int right, out int bottom)
    {
        // When the insets cannot be read, all four are zero, and the client area is then treated
        // as the whole window.
        if (!NativeMethods.GetNonClientInsets(hwnd, out left, out top, out right, out bottom))
            left = top = right = bottom = 0;
        // A missing right or bottom inset borrows the left one, assuming a symmetric frame.
        // Example: left 8 and right 0 gives right 8.
        if (right <= 0) right = left;
        if (bottom <= 0) bottom = left;
    }

    public void Show()
    {
        if (!NativeMethods.IsWindow(WindowHandle)) return;
        NativeMethods.ShowWindow(WindowHandle, NativeMethods.SW_SHOW);
        // Laying out after showing makes a tab that was hidden during a host resize pick up the
        // current size.
        Resize();
    }

    public void Hide()
    {
        if (!NativeMethods.IsWindow(WindowHandle)) return;
        NativeMethods.ShowWindow(WindowHandle, NativeMethods.SW_HIDE);
    }

    public void Focus()
    {
        if (!NativeMethods.IsWindow(WindowHandle)) return;
        Show();
        NativeMethods.BringWindowToTop(WindowHandle);
        // 较新的 Windows 会拒绝后台进程抢占前台，需要把输入线程临时关联过去。
        uint currentThread = NativeMethods.GetCurrentThreadId();
        uint foreground = NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), out _);
        uint target = NativeMethods.GetWindowThreadProcessId(WindowHandle, out _);
        bool attachedForeground = false;
        bool attachedTarget = false;
        // Both attachments are undone in reverse order in finally, so the input queues stay linked
        // only for the two focus calls.
        try
        {
            if (foreground != 0 && foreground != currentThread)
                attachedForeground = NativeMethods.AttachThreadInput(currentThread, foreground, true);
            if (target != 0 && target != currentThread)
                attachedTarget = NativeMethods.AttachThreadInput(currentThread, target, true);
            NativeMethods.SetForegroundWindow(WindowHandle);
            NativeMethods.SetFocus(WindowHandle);
        }
        finally
        {
            if (attachedTarget) NativeMethods.AttachThreadInput(currentThread, target, false);
            if (attachedForeground) NativeMethods.AttachThreadInput(currentThread, foreground, false);
        }
    }

    /// <summary>
    /// Only kills the process. WindowClosed is raised afterwards through the Exited handler, not
    /// from here. Exceptions from the kill are logged and not rethrown.
    /// </summary>
    public void Close()
    {
        if (_closed) return;
        _closed = true;
        try
        {
            if (!Process.HasExited)
                Process.Kill();
        }
        catch (Exception ex)
        {
            Program.Log(ex);
        }
    }

    /// <summary>
    /// Measurements from one ApplyLayout pass; Ok is set only when the pass reaches the end.
    /// </summary>
    internal sealed class LayoutInfo
    {
        public bool Ok;
        public int Pad, InnerW, InnerH;
        public int X, Y, W, H;
        public int NcLeft, NcTop, NcRight, NcBottom;
        public int ClientW, ClientH;
        public int RelLeft, RelTop, RelRight, RelBottom;
        public bool RegionOk;
        public int HiddenIcons;
        public List<string> Children = new();
    }
}

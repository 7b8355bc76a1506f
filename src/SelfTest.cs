using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PuttyTab;

/// <summary>
/// 无界面冒烟测试：在不显示主窗口的情况下验证「启动 putty → 捕获窗口 → 嵌入 → 布局 → 关闭」整条链路是通的。
/// 用法：PuttyTab.exe --selftest（连 127.0.0.1:22，连接失败只影响捕获超时的提示，不影响窗口能不能嵌入）
/// </summary>
internal static class SelfTest
{
    public static int Run()
    {
        var lines = new List<string> { $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] PuttyTab 自检" };
        // Each failing check stores its own code, so the last failure wins: 1 no putty, 4
        // protection, 5 arguments, 7 config round trip, 2 no window, 3 not re-parented, 6 layout,
        // 8 close. Code 9 is only used when an exception escapes while the code is still 0.
        int exitCode = 0;
        Process? process = null;
        Form? host = null;
        var found = IntPtr.Zero;
        try
        {
            AppConfig config = ConfigStore.Load();
            string? puttyPath = PuttyLocator.Resolve(config);
            lines.Add("putty.exe = " + (puttyPath ?? "未找到"));
            lines.Add($"会话数 = {config.Sessions.Count}，其中已存密码 = {config.Sessions.FindAll(s => s.HasPassword).Count}");
            if (puttyPath is null)
            {
                // The code is set before throwing so that the catch block, which only writes 9
                // over a zero, keeps it.
                exitCode = 1;
                throw new InvalidOperationException("找不到 putty.exe");
            }

            // 密码 DPAPI 往返
            string cipher = SecretStore.Protect("P@ss w0rd\"\\中文");
            // The check passes only if the protected text is non-empty, differs from the plain
            // text, and unprotects back to it exactly. The sample includes a space, a quote, a
            // backslash and non-ASCII characters.
            bool pwdOk = cipher.Length > 0 && cipher != "P@ss w0rd\"\\中文" && SecretStore.Unprotect(cipher) == "P@ss w0rd\"\\中文";
            lines.Add($"密码 DPAPI 加密/解密往返 = {(pwdOk ? "OK" : "失败")}（密文 {cipher.Length} 字符，明文不落盘）");
            if (!pwdOk) exitCode = 4;

            // 命令行参数生成（不启动 putty，只核对拼出来的字符串）
            string args = EmbeddedSession.BuildArguments(new SessionItem
            {
                Name = "自检", Host = "10.0.0.1", Port = 22, User = "root", Protocol = "ssh",
                Password = "P@ss w0rd\"\\中文",
            });
            // Passes only if the password is passed as a quoted -pw value, a backslash-escaped
            // quote appears somewhere, and the user is passed as -l "root".
            bool argsOk = args.Contains("-pw \"") && args.Contains("\\\"") && args.Contains("-l \"root\"");
            lines.Add($"保存密码生成 -pw 参数 / 特殊字符转义 = {(argsOk ? "OK" : "失败")}");
            if (!argsOk) exitCode = 5;

            // 会话配置保存/读入往返：落盘必须只剩 PasswordEnc。
            var roundTrip = new AppConfig
            {
                Sessions = new List<SessionItem>
                {
                    new() { Name = "自检", Host = "10.0.0.1", Password = "P@ss w0rd\"\\中文", PasswordText = "手填明文" },
                },
            };
            // Protection runs before serializing. After reading back, the plain Password must be
            // empty, PasswordText must be null, and only PasswordEnc may carry data, with that
            // property name present in the JSON.
            roundTrip.Sessions[0].ProtectPassword();
            string written = System.Text.Json.JsonSerializer.Serialize(roundTrip);
            AppConfig reread = System.Text.Json.JsonSerializer.Deserialize<AppConfig>(written)!;
            SessionItem item = reread.Sessions[0];
            bool noPlain = item.Password.Length == 0 && item.PasswordText is null && item.PasswordEnc.Length > 0 && written.Contains("PasswordEnc");
            // RestorePassword must then turn PasswordEnc back into the original plain text for the
            // check to pass.
            item.RestorePassword();
            bool roundTripOk = noPlain && item.Password == "P@ss w0rd\"\\中文";
            lines.Add($"配置保存/读入往返（明文不落盘、密码可还原）= {(roundTripOk ? "OK" : "失败")}");
            if (!roundTripOk) exitCode = 7;

            // 宿主窗口放屏幕外，用来验证嵌入之后窗口归属到它名下
            host = new Form
            {
                Text = "PuttyTab self test",
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-4000, -4000),
                Width = 800,
                Height = 600,
            };
            // CreateControl makes the native handle without showing the form, so the form stays
            // invisible at -4000,-4000 but can still be a parent.
            host.CreateControl();
            lines.Add($"宿主 HWND = 0x{host.Handle.ToInt64():X}");

            var info = new ProcessStartInfo
            {
                FileName = puttyPath,
                Arguments = "-ssh 127.0.0.1 -P 22",
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(puttyPath) ?? AppContext.BaseDirectory,
            };
            // Process.Start can return null. That case is turned into an exception, so the catch
            // records it with code 9.
            process = Process.Start(info) ?? throw new InvalidOperationException("putty.exe 启动失败");

            // Polls every 100 ms, 120 times, for 12 seconds in all. It stops early if putty exits
            // or a window for its process id appears.
            for (int i = 0; i < 120; i++)
            {
                Thread.Sleep(100);
                if (process.HasExited) break;
                found = NativeMethods.FindWindowByProcessId((uint)process.Id);
                if (found != IntPtr.Zero) break;
            }
            lines.Add($"捕获到 putty 窗口 HWND = 0x{found.ToInt64():X}");
            if (found == IntPtr.Zero)
            {
                exitCode = 2;
                throw new InvalidOperationException("12 秒内没有捕获到 PuTTY 窗口");
            }

            var className = new StringBuilder(256);
            NativeMethods.GetClassName(found, className, className.Capacity);
            var title = new StringBuilder(512);
            NativeMethods.GetWindowText(found, title, title.Capacity);
            lines.Add($"窗口类名 = {className}");
            lines.Add($"窗口标题 = {title}");
            // A class name other than PuTTY only adds a warning line. It does not change the exit
            // code.
            lines.Add(className.ToString() == "PuTTY" ? "类名精确匹配 PuTTY 主终端窗口：OK" : "注意：类名不是 PuTTY，走的是兜底匹配（可能是弹窗）");

            LogStyle("① 原始样式", lines, found);
            // Styles are logged before and after this call so the log shows which style bits it
            // cleared.
            NativeMethods.MakeEmbeddedChild(found, host.Handle);
            LogStyle("② 嵌入并清理后", lines, found);

            IntPtr parent = NativeMethods.GetParent(found);
            bool reparented = parent == host.Handle;
            lines.Add($"SetParent 后 GetParent = 0x{parent.ToInt64():X}，嵌入{(reparented ? "成功" : "失败")}");
            if (!reparented) exitCode = 3;

            // The layout checks only run if the host client rectangle can be read. Otherwise codes
            // 6 and the layout lines are skipped.
            if (NativeMethods.GetClientRect(host.Handle, out NativeMethods.RECT rect))
            {
                int hw = rect.Right - rect.Left;
                int hh = rect.Bottom - rect.Top;
                lines.Add($"宿主客户区物理像素 = {hw} x {hh}");
                bool laid = EmbeddedSession.ApplyLayout(found, host.Handle, config, out var layout);
                lines.Add($"留白 = {layout.Pad}px，可见内框 = {layout.InnerW} x {layout.InnerH}");
                lines.Add($"实测非客户区 = 左{layout.NcLeft} 上{layout.NcTop} 右{layout.NcRight} 下{layout.NcBottom}px");
                lines.Add($"最终窗口 MoveWindow({layout.X},{layout.Y}) {layout.W}x{layout.H}");
                lines.Add($"PuTTY 客户区 = {layout.ClientW} x {layout.ClientH}，相对宿主 = ({layout.RelLeft},{layout.RelTop})..({layout.RelRight},{layout.RelBottom})");
                lines.Add("可视区域 SetWindowRgn = " + (layout.RegionOk ? "OK" : "失败"));
                if (NativeMethods.GetWindowRegionBox(found, out var reg))
                    lines.Add($"窗口区域矩形 = ({reg.Left},{reg.Top})..({reg.Right},{reg.Bottom})（窗口坐标，含非客户区）");
                lines.Add($"隐藏 PuTTY 小图标子控件 = {layout.HiddenIcons} 个");
                foreach (var c in layout.Children) lines.Add("  子窗口：" + c);

                // The tolerances are one pixel on size and two on offset. With Pad 8 and InnerW
                // 780, a ClientW of 781 with RelLeft 6 still fits, while ClientW 782 or RelLeft 5
                // does not.
                bool fits = laid && layout.Ok && layout.ClientW <= layout.InnerW + 1 && layout.ClientH <= layout.InnerH + 1 &&
                            layout.RelLeft >= layout.Pad - 2 && layout.RelTop >= layout.Pad - 2 && layout.RegionOk;
                lines.Add("终端行宽完整落在可见区内 = " + (fits ? "OK（不会再有输入跑到界面外）" : "不足"));
                if (!fits) exitCode = 6;
                LogStyle("③ 布局完成后", lines, found);
            }

            // Leftover border bits are only reported and never fail the test.
            string remaining = NativeMethods.DescribeBorderBits(found);
            lines.Add("样式位 = " + (remaining.Length == 0
                ? "已全部清零"
                : "PuTTY 自行恢复 [" + remaining + "]，由窗口区域裁剪隐藏"));

            // 关闭标签：直接结束 PuTTY 进程，不发任何关闭消息。
            bool closeOk = VerifyClose(config, host.Handle, lines);
            // This runs against the same hidden host, with a second putty started by
            // EmbeddedSession itself.
            if (!closeOk) exitCode = 8;

            lines.Add("结论 = " + (exitCode == 0 ? "全部通过" : "存在失败项，见上"));
        }
        catch (Exception exception)
        {
            lines.Add("异常 = " + exception);
            // An earlier failure code is kept, so 9 means only that something threw with no check
            // failed before it.
            if (exitCode == 0) exitCode = 9;
        }
        finally
        {
            try
            {
                // The putty from this test is killed if still running. Errors from Kill are
                // swallowed so that disposing and writing the log still happen.
                if (process is not null && !process.HasExited)
                {
                    try { process.Kill(); } catch { }
                }
                process?.Dispose();
                host?.Dispose();
            }
            catch (Exception exception)
            {
                lines.Add("清理异常 = " + exception.Message);
            }

            try
            {
                // A failure to write the log is ignored, so the exit code is still returned.
                File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "selftest.log"), lines);
            }
            catch { }
        }

        return exitCode;
    }

    /// <summary>
    /// 通过 EmbeddedSession 本尊发起一个会话，验证「点关闭马上有反馈、进程真的被结束」。
    /// </summary>
    private static bool VerifyClose(AppConfig config, IntPtr host, List<string> lines)
    {
        EmbeddedSession? session = null;
        try
        {
            var item = new SessionItem { Name = "关闭自检", Host = "127.0.0.1", Port = 22, Protocol = "ssh" };
            // StartAsync runs on the thread pool and this thread blocks for at most 20 seconds. A
            // start that is still pending after that is reported as a timeout.
            var task = Task.Run(() => EmbeddedSession.StartAsync(config, item, host));
            if (!task.Wait(TimeSpan.FromSeconds(20)))
            {
                lines.Add("关闭标签自检 = 启动会话超时");
                return false;
            }
            session = task.Result;
            // The pid is read before Close so the window search afterwards can still use it.
            int pid = session.Process.Id;

            var stopwatch = Stopwatch.StartNew();
            session.Close();
            // Close must end the process within 1.5 s. The elapsed time is logged as the feedback
            // delay.
            bool exited = session.Process.WaitForExit(1500);
            stopwatch.Stop();
            // No window left for the old pid is taken to mean that no exit confirmation box stayed
            // behind.
            bool windowGone = NativeMethods.FindWindowByProcessId((uint)pid) == IntPtr.Zero;

            lines.Add($"关闭标签：Close() 直接结束进程（不发 WM_CLOSE）= {(exited ? "OK" : "超时")}，" +
                      $"耗时 {stopwatch.ElapsedMilliseconds}ms，残留顶层窗口 = {(windowGone ? "无（没有退出确认框）" : "有")}");
            return exited && windowGone;
        }
        catch (Exception exception)
        {
            lines.Add("关闭标签自检异常 = " + exception.Message);
            return false;
        }
        finally
        {
            try
            {
                // The process is killed here if Close did not end it, so the test never leaves a
                // putty running.
                if (session is not null && !session.Process.HasExited) session.Process.Kill();
                session?.Process.Dispose();
            }
            catch { }
        }
    }

    private static void LogStyle(string tag, List<string> lines, IntPtr hwnd)
    {
        long style = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_STYLE).ToInt64();
        long exStyle = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();
        string remaining = NativeMethods.DescribeBorderBits(hwnd);
        // The styles are masked to the low 32 bits. This keeps a set top bit from being
        // sign-extended into 16 hex digits, so every value prints as exactly 8.
        lines.Add($"{tag}：STYLE=0x{style & 0xFFFFFFFFL:X8} EXSTYLE=0x{exStyle & 0xFFFFFFFFL:X8} 残留=[{remaining}]");
    }
}

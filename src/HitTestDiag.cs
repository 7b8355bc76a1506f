/*
 * Runs a self-check of the main window's hit testing and prints a pass/fail report. Run builds and
 * shows a MainForm and finds its TabStrip and StartPage. It then sends WM_NCHITTEST to the form at
 * screen points over the start-page buttons, the caption buttons and the window edges, and
 * compares each result with the expected code. It also drives the TabStrip's lock and close logic
 * directly. Every line goes into one StringBuilder, which the finally block writes to hittest.log
 * and the console, while the shared bad counter decides the exit code.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace PuttyTab;

/// <summary>
/// 命中测试诊断：创建主窗口，逐点发送 WM_NCHITTEST 并把结果写入 hittest.log 与控制台。
/// </summary>
internal static class HitTestDiag
{
    /// <summary>
    /// Standard Win32 message and hit-test codes, which WM_NCHITTEST returns in its LRESULT.
    /// </summary>
    private const uint WM_NCHITTEST = 0x0084;
    private const int HTCLIENT = 1;
    private const int HTLEFT = 10;
    private const int HTBOTTOM = 15;
    private const int HTBOTTOMRIGHT = 17;

    /// <summary>
    /// Packs screen coordinates the way WM_NCHITTEST expects: x in the low word, y in the high
    /// word. Masking x keeps a negative x from spilling into the y bits. For example, x=100, y=50
    /// gives 0x00320064.
    /// </summary>
    private static IntPtr LParam(int x, int y) => new IntPtr((y << 16) | (x & 0xFFFF));

    /// <summary>
    /// Turns a hit-test code into a readable label for the log; any code not listed prints as its
    /// number.
    /// </summary>
    private static string HitName(int v) => v switch
    {
        0 => "HTNOWHERE",
        1 => "HTCLIENT 可点击",
        2 => "HTCAPTION 被当成标题栏拖动",
        10 => "HTLEFT 被当成左边框",
        11 => "HTRIGHT 被当成右边框",
        12 => "HTTOP 被当成上边框",
        13 => "HTTOPLEFT",
        14 => "HTTOPRIGHT",
        15 => "HTBOTTOM 被当成下边框",
        16 => "HTBOTTOMLEFT",
        17 => "HTBOTTOMRIGHT",
        _ => v.ToString(),
    };

    /// <summary>
    /// Returns 0 when every check passes and 1 on any mismatch or exception. It returns 2 when the
    /// TabStrip or StartPage is missing, and the log is still written on that path.
    /// </summary>
    public static int Run()
    {
        try
        {
            Console.OutputEncoding = Encoding.UTF8;
        }
        catch
        {
            // 某些测试宿主不允许改控制台编码；保留原行为。
        }

        var sb = new StringBuilder();
        sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] PuttyTab 命中测试诊断");

        MainForm? form = null;
        // Failure counter shared by reference with Verify and bumped by the inline checks below.
        var bad = 0;
        try
        {
            form = new MainForm();
            form.Show();
            // Processes pending window messages so creation and layout have finished before
            // anything is measured; this is repeated after restoring to Normal.
            Pump();
            form.WindowState = FormWindowState.Normal;
            Pump();

            TabStrip? tabs = null;
            StartPage? page = null;
            // Only direct children of the form are searched; if several match, the last one wins.
            foreach (Control c in form.Controls)
            {
                if (c is TabStrip t)
                {
                    tabs = t;
                }
                else if (c is StartPage p)
                {
                    page = p;
                }
            }

            if (tabs is null || page is null)
            {
                sb.AppendLine("未找到 TabStrip / StartPage，诊断中止");
                // The finally block writes hittest.log and the console on this path too.
                return 2;
            }

            var scale = Dpi.Factor(form);
            _ = NativeMethods.GetClientRect(form.Handle, out var rc);
            _ = NativeMethods.GetWindowRect(form.Handle, out var wr);
            NativeMethods.GetScreenSize(out var sw, out var sh);
            // Compares the window rectangle with the primary screen size; a window hanging partly
            // off-screen counts as one failure below.
            var onScreen = wr.Left >= 0 && wr.Top >= 0 && wr.Right <= sw && wr.Bottom <= sh;

            sb.AppendLine($"DeviceDpi = {NativeMethods.GetDpiForWindow(form.Handle)}，scale = {scale}");
            sb.AppendLine($"ClientSize(WinForms) = {form.ClientSize.Width} x {form.ClientSize.Height}");
            sb.AppendLine($"GetClientRect(物理像素) = {rc.Right - rc.Left} x {rc.Bottom - rc.Top}");
            sb.AppendLine($"GetWindowRect(物理像素) = ({wr.Left},{wr.Top})..({wr.Right},{wr.Bottom})");
            sb.AppendLine($"主屏物理尺寸 = {sw} x {sh}，窗口完整落在屏幕内 = {onScreen}");
            sb.AppendLine($"Screen.WorkingArea = {Screen.FromHandle(form.Handle).WorkingArea}");
            // Math.Max keeps a zero logical width from dividing by zero.
            sb.AppendLine($"物理/逻辑换算比 = {(float)(rc.Right - rc.Left) / Math.Max(1, form.ClientSize.Width):F2}");
            sb.AppendLine($"TabStrip.Bounds = {tabs.Bounds}，TabStrip.DeviceDpi = {NativeMethods.GetDpiForWindow(tabs.Handle)}");
            if (!onScreen)
            {
                sb.AppendLine("警告：窗口有部分在屏幕外，右上角按钮可能根本点不到（已由 FitToScreen 自动收敛）。");
                bad++;
            }

            sb.AppendLine();
            sb.AppendLine("--- 起始页按钮 ---");
            // Probes the center of each Button that sits directly inside a FlowLayoutPanel child
            // of the start page; each must hit-test as client area.
            foreach (Control c in page.Controls)
            {
                if (c is FlowLayoutPanel flow)
                {
                    foreach (Control b in flow.Controls)
                    {
                        if (b is Button btn)
                        {
                            var br = btn.RectangleToScreen(btn.ClientRectangle);
                            var center = new Point(br.Left + br.Width / 2, br.Top + br.Height / 2);
                            Check(form, btn.Text, center, sb, ref bad);
                        }
                    }
                }
            }

            sb.AppendLine();
            sb.AppendLine("--- 标签栏右上角系统按钮 ---");
            // The three caption buttons are laid out right to left, each 46 logical pixels wide.
            // At a scale of 1.5, sysW is 69, so on a 1000-pixel strip they cover 793–862, 862–931
            // and 931–1000.
            var sysW = (int)Math.Round(46f * Dpi.Factor(tabs));
            string[] names = ["最小化", "还原/最大化", "关闭"];
            for (var i = 0; i < 3; i++)
            {
                var local = new Rectangle(tabs.Width - (sysW * (3 - i)), 0, sysW, tabs.Height);
                var screen = tabs.RectangleToScreen(local);
                var center = new Point(screen.Left + (screen.Width / 2), screen.Top + (screen.Height / 2));
                // The strip's own Hit result is only logged; the pass or fail comes from Check.
                var mapped = tabs.Hit(tabs.PointToClient(center), out _);
                sb.AppendLine($"  控件自身 Hit({names[i]}) = {mapped}，tabs.PointToClient = {tabs.PointToClient(center)}");
                Check(form, names[i], center, sb, ref bad);
            }

            sb.AppendLine();
            sb.AppendLine("--- 标签栏边界与窗口缩放边缘 ---");
            _ = NativeMethods.GetWindowRect(tabs.Handle, out var tabWin);
            // Probes one pixel inside the window corners and the middle of the tab strip, which
            // must be client area. A point 20 pixels below the strip on the left edge and the
            // bottom and bottom-right edges must return resize codes.
            Verify(form, "标签栏左上角 1px", new Point(wr.Left + 1, wr.Top + 1), HTCLIENT, sb, ref bad);
            Verify(form, "标签栏右上角 1px", new Point(wr.Right - 1, wr.Top + 1), HTCLIENT, sb, ref bad);
            Verify(form, "标签栏正中空白（拖动区）", new Point((wr.Left + wr.Right) / 2, wr.Top + ((tabWin.Bottom - tabWin.Top) / 2)), HTCLIENT, sb, ref bad);
            Verify(form, "左边缘（标签栏下方）", new Point(wr.Left + 1, tabWin.Bottom + 20), HTLEFT, sb, ref bad);
            Verify(form, "下边缘", new Point((wr.Left + wr.Right) / 2, wr.Bottom - 1), HTBOTTOM, sb, ref bad);
            Verify(form, "右下角", new Point(wr.Right - 1, wr.Bottom - 1), HTBOTTOMRIGHT, sb, ref bad);

            sb.AppendLine();
            sb.AppendLine("--- 双击锁定标签逻辑 ---");
            // Sets up two tabs, the second one locked. Clicking the locked tab's close glyph must
            // count as a plain tab hit, and clicking the ordinary one must count as a close hit.
            tabs.SetState(["普通标签", "已锁定标签"], [false, true], 0, false, false);
            var lockedClose = tabs.CloseRectangle(1);
            var ordinaryClose = tabs.CloseRectangle(0);
            var lockedPoint = new Point(lockedClose.Left + (lockedClose.Width / 2), lockedClose.Top + (lockedClose.Height / 2));
            var ordinaryPoint = new Point(ordinaryClose.Left + (ordinaryClose.Width / 2), ordinaryClose.Top + (ordinaryClose.Height / 2));
            var lockedHit = tabs.Hit(lockedPoint, out var lockedIdx);
            var ordinaryHit = tabs.Hit(ordinaryPoint, out var ordinaryIdx);
            var ok = lockedHit == TabHit.Tab && lockedIdx == 1;
            var okClose = ordinaryHit == TabHit.TabClose && ordinaryIdx == 0;
            var closeDisabled = !tabs.CloseEnabled;
            sb.AppendLine($"  锁定标签 × 命中 = {lockedHit}（期望 Tab，即不会触发关闭）：{(ok ? "OK" : "失败")}");
            sb.AppendLine($"  普通标签 × 命中 = {ordinaryHit}（期望 TabClose）：{(okClose ? "OK" : "失败")}");
            sb.AppendLine($"  存在锁定标签时右上角关闭按钮禁用 = {closeDisabled}");

            var toggles = 0;
            tabs.TabLockToggled += _ => toggles++;

            // Aims 14 pixels left of the ordinary close glyph, on the tab body. The protected
            // handler is called by reflection to simulate the double click; if the method is not
            // found, toggles stays 0 and the check fails.
            var doubleClickPoint = new Point(ordinaryClose.Left - 14, ordinaryClose.Top + (ordinaryClose.Height / 2));
            typeof(TabStrip).GetMethod("OnMouseDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.Invoke(tabs, new object[] { new MouseEventArgs(MouseButtons.Left, 2, doubleClickPoint.X, doubleClickPoint.Y, 0) });
            var okToggle = toggles == 1;
            sb.AppendLine($"  双击标签触发锁定事件 = {toggles} 次（期望 1）：{(okToggle ? "OK" : "失败")}");
            // All four locked-tab checks together add at most one failure.
            if (!ok || !okClose || !closeDisabled || !okToggle)
            {
                bad++;
            }
            sb.AppendLine();
            sb.AppendLine("说明：标签栏空白区返回 HTCLIENT，拖动由 TabStrip 发 WM_NCLBUTTONDOWN 发起，");
            sb.AppendLine("      双击发 CaptionDoubleClicked 切换最大化，不再依赖 HTCAPTION。");

            sb.AppendLine();
            sb.AppendLine($"结论 = {(bad == 0 ? "全部通过" : $"{bad} 项不符合预期")}");
        }
        catch (Exception ex)
        {
            sb.AppendLine("诊断异常：" + ex);
            bad = 1;
        }
        finally
        {
            // Errors from Close or Dispose are swallowed so the report is still written.
            try
            {
                form?.Close();
                form?.Dispose();
            }
            catch
            {
            }
            // Overwrites hittest.log beside the executable on every run.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "hittest.log"), sb.ToString(), Encoding.UTF8);
            Console.WriteLine(sb.ToString());
        }

        return bad == 0 ? 0 : 1;
    }

    private static void Check(Form form, string name, Point screen, StringBuilder sb, ref int bad)
    {
        Verify(form, name, screen, HTCLIENT, sb, ref bad);
    }

    private static void Verify(Form form, string name, Point screen, int expected, StringBuilder sb, ref int bad)
    {
        // SendMessage runs the form's hit-test handler synchronously, so the result reflects the
        // current layout.
        var lp = LParam(screen.X, screen.Y);
        var r = NativeMethods.SendMessage(form.Handle, WM_NCHITTEST, IntPtr.Zero, lp);
        var v = (int)r.ToInt64();
        var pass = v == expected;
        NativeMethods.GetScreenSize(out var sw, out var sh);
        // Uses the primary screen's size, so points on a monitor to the left or above have
        // negative coordinates and count as outside.
        var insideMonitor = screen.X >= 0 && screen.X < sw && screen.Y >= 0 && screen.Y < sh;
        if (!insideMonitor && expected == HTCLIENT)
        {
            // 主屏之外点不到该控件；这类期望放到窗口内部检查。
            pass = false;
            // A point whose result also differs is counted once, by the check below.
            if (v == expected) bad++;
        }

        sb.AppendLine($"  {name}: screen={screen}，form.PointToClient={form.PointToClient(screen)}，"
            + $"WM_NCHITTEST = {v} {HitName(v)}，期望 {expected} {HitName(expected)} → {(pass ? "OK" : "失败")}"
            + (!insideMonitor ? "（该点在主屏之外）" : ""));
        // Every mismatch between the returned and expected code adds one failure.
        if (v != expected)
        {
            bad++;
        }
    }

    private static void Pump()
    {
        // About 300 ms in total: 30 rounds of DoEvents, each followed by a 10 ms sleep.
        for (var i = 0; i < 30; i++)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
        }
    }
}

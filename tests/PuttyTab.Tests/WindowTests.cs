/*
 * Drives the real program end to end through the Ui helpers: two tests run its built-in check
 * entry points, and the main-window tests start from a prepared config and open raw sessions to
 * the shared loopback port. They act as a user would, clicking buttons, sending mouse events to
 * the tab strip and answering dialogs in queue order, then assert on config.json, the list, the
 * open tabs and window visibility. Every body runs inside Ui.Run on the shared UI thread; only the
 * DPI test starts a separate process under its own virtual X server.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;

namespace PuttyTab.Tests;

/// <summary>程序自带的两个自检入口，和 README 里的启动方式一样从 PuTTY 和 Win32 替身走一遍。</summary>
public class SelfCheckTests
{
    [Fact]
    public void SelfTest_passes() => Ui.Run(() =>
    {
        // The self test must pass from an empty state; besides exit code 0, the log written beside
        // the binary must carry the all-passed line.
        Ui.Config(null);
        Assert.Equal(0, SelfTest.Run());
        Assert.Contains("结论 = 全部通过", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "selftest.log")));
    });

    [Fact]
    public void HitTestDiag_passes() => Ui.Run(() => Assert.Equal(0, HitTestDiag.Run()));
}

/// <summary>主窗口的各项操作，按用户的做法点按钮、按鼠标、回答对话框。</summary>
public class MainWindowTests
{
    [Fact]
    public void Add_checks_the_fields_then_saves_encrypted_lists_and_opens() => Ui.Run(() =>
    {
        Ui.Config();
        using var app = new App();
        // Four edit rounds: blank, rejected for the name; with a name, rejected for the host; host
        // plus port 65536, one over the TCP maximum 65535, rejected for the port; then a valid
        // port and a password, which closes the form. Each rejection shows a message box answered
        // OK.
        using var dialogs = new Dialogs()
            .Edit("确定").Answer("OK")
            .Edit("确定", ("_name", "新连接")).Answer("OK")
            .Edit("确定", ("_host", "127.0.0.1"), ("_port", "65536")).Answer("OK")
            .Edit("确定", ("_port", Ui.Port.ToString()), ("_password", "秘密 pw"));
        // Click blocks in the modal dialog until the last step accepts it, so the asserts below
        // see the finished result.
        app.Click("添加");

        Assert.Collection(dialogs.Messages, m => Assert.Contains("名称", m), m => Assert.Contains("主机", m), m => Assert.Contains("端口", m));
        // The password must not appear in clear in the file; only Unprotect on the stored
        // PasswordEnc gives it back.
        Assert.DoesNotContain("秘密", Ui.ConfigText);
        var saved = JsonSerializer.Deserialize<AppConfig>(Ui.ConfigText)!.Sessions.Single();
        Assert.Equal("秘密 pw", SecretStore.Unprotect(saved.PasswordEnc));
        Assert.Equal(["新连接"], app.Listed);
        app.WaitTabs(1);
        Assert.Equal("新连接", app.Open[0].Title);
    });

    [Fact]
    public void Edit_saves_the_changes_and_Cancel_keeps_the_item() => Ui.Run(() =>
    {
        Ui.Config(new SessionItem { Name = "甲", Host = "a.example" }, new SessionItem { Name = "乙", Host = "b.example" });
        using var app = new App();
        // The second item is edited, so index 1 of the saved list must change while 甲 stays as it
        // was.
        app.List.SelectedIndex = 1;
        using (new Dialogs().Edit("确定", ("_name", "乙改"), ("_port", "2200"))) app.Click("编辑");
        string afterEdit = Ui.ConfigText;
        // Cancel must discard the typed fields: the file stays identical to its state after the
        // edit, and the list item keeps host b.example.
        using (new Dialogs().Edit("取消", ("_name", "不保存"), ("_host", "c.example"))) app.Click("编辑");

        var sessions = JsonSerializer.Deserialize<AppConfig>(afterEdit)!.Sessions;
        Assert.Equal(("乙改", 2200, "b.example"), (sessions[1].Name, sessions[1].Port, sessions[1].Host));
        Assert.Equal(afterEdit, Ui.ConfigText);
        Assert.Equal(["甲", "乙改"], app.Listed);
        Assert.Equal("b.example", ((SessionItem)app.List.Items[1]).Host);
    });

    [Fact]
    public void Delete_asks_and_only_Yes_removes() => Ui.Run(() =>
    {
        Ui.Config(new SessionItem { Name = "甲", Host = "a.example" }, new SessionItem { Name = "乙", Host = "b.example" });
        using var app = new App();
        app.List.SelectedIndex = 0;
        // Only the No answer is queued at first; Yes is added after the first delete returns, so
        // each click consumes exactly one step.
        using var dialogs = new Dialogs().Answer("No");
        app.Click("删除");
        Assert.Equal(["甲", "乙"], app.Listed);
        dialogs.Answer("Yes");
        app.Click("删除");

        Assert.Contains("甲", dialogs.Messages[0]);
        Assert.Equal(["乙"], app.Listed);
        Assert.Equal(["乙"], JsonSerializer.Deserialize<AppConfig>(Ui.ConfigText)!.Sessions.Select(s => s.Name));
    });

    [Fact]
    public void The_chosen_putty_is_saved_shown_and_used() => Ui.Run(() =>
    {
        // A unique temp directory, so the marker file can only come from this run's launcher.
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "putty-" + Guid.NewGuid())).FullName;
        string launcher = Path.Combine(dir, "putty.exe");
        // The launcher is a shell script that touches a used file beside itself, then execs the
        // real putty with the same arguments, so the session still opens.
        File.WriteAllText(launcher, "#!/bin/sh\ntouch \"$(dirname \"$0\")/used\"\nexec putty \"$@\"\n");
        // The script needs the executable bit before it can be started; WaitForExit makes sure
        // chmod finished first.
        Process.Start("chmod", $"+x \"{launcher}\"")!.WaitForExit();
        Ui.Config(Ui.Raw());
        using var app = new App();
        using var dialogs = new Dialogs()
            .Then(form =>
            {
                // In the file dialog, the file name box is the first ComboBox of exactly that type
                // with the editable DropDown style; typing the path there and pressing Open picks
                // it.
                Ui.All(form).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = launcher;
                Ui.Button(form, "Open").PerformClick();
            })
            .Answer("OK");
        app.Click("PuTTY 路径…");

        Assert.Equal(launcher, JsonSerializer.Deserialize<AppConfig>(Ui.ConfigText)!.PuttyPath);
        Assert.Contains(launcher, dialogs.Messages.Single());
        app.Click("打开");
        app.WaitTabs(1);
        Assert.True(File.Exists(Path.Combine(dir, "used")));
    });

    [Fact]
    public void Opens_from_the_list_and_the_plus_menu_and_shows_the_selected_tab() => Ui.Run(() =>
    {
        // Two groups: 甲 in the default 测试 group, 乙 in 其他.
        Ui.Config(Ui.Raw("甲"), Ui.Raw("乙", "其他"));
        using var app = new App();
        app.List.SelectedIndex = 0;
        Ui.Call(app.List, "OnDoubleClick", EventArgs.Empty);
        app.WaitTabs(1);

        app.Press(App.Center(app.Tabs.PlusRectangle));
        var menu = Ui.OpenMenu();
        // The disabled menu entries are the group headings, expected as 其他 then 测试.
        Assert.Equal(["其他", "测试"], menu.Items.OfType<ToolStripMenuItem>().Where(i => !i.Enabled).Select(i => i.Text));
        menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith("乙")).PerformClick();
        app.WaitTabs(2);
        var host = Ui.Get<Panel>(app.Form, "_host");
        // Only the newest tab's PuTTY window is shown; the other is hidden, not closed.
        Assert.True(Ui.Until(() => Ui.Shown(app.Open[1].WindowHandle)));
        Assert.False(Ui.Shown(app.Open[0].WindowHandle));
        NativeMethods.GetWindowRect(host.Handle, out var h);
        NativeMethods.GetWindowRect(app.Open[1].WindowHandle, out var p);
        // The embedded window must sit exactly pad pixels, 10 scaled by Dpi.Px, inside the host on
        // the left and top; right and bottom margins may be up to 20 pixels larger.
        int pad = Dpi.Px(host, 10);
        // Debian 的 PuTTY 会把窗口收成整行整列，右边和下边的白边因此可能多出不到一个字符。
        Assert.Equal((pad, pad), (p.Left - h.Left, p.Top - h.Top));
        Assert.InRange(h.Right - p.Right, pad, pad + 20);
        Assert.InRange(h.Bottom - p.Bottom, pad, pad + 20);

        // Thirty pixels left of tab 0's close box lands on its title; clicking there selects it
        // and swaps which window is visible.
        app.Press(new Point(app.Tabs.CloseRectangle(0).Left - 30, app.Tabs.Height / 2));
        Assert.True(Ui.Shown(app.Open[0].WindowHandle));
        Assert.False(Ui.Shown(app.Open[1].WindowHandle));

        app.Press(App.Center(app.Tabs.PlusRectangle));
        // The last plus-menu entry brings back the start page instead of opening a session.
        Ui.OpenMenu().Items.OfType<ToolStripMenuItem>().Last().PerformClick();
        Assert.True(app.Page.Visible);
        app.List.SelectedIndex = 1;
        Ui.Call(app.List, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        app.WaitTabs(3);
        // The same session can be open twice; each copy gets its own tab with the same title.
        Assert.Equal(["甲", "乙", "乙"], app.Open.Select(s => s.Title));
    });

    [Fact]
    public void Closing_tabs_ends_PuTTY_and_a_PuTTY_that_ends_loses_its_tab() => Ui.Run(() =>
    {
        Ui.Config(Ui.Raw());
        using var app = new App();
        app.OpenTwo();
        var (first, second) = (app.Open[0].Process, app.Open[1].Process);

        // The x of tab 1 must end only the second process and drop only that tab.
        app.Press(App.Center(app.Tabs.CloseRectangle(1)));
        Assert.True(Ui.Until(() => !Ui.Alive(second)));
        Assert.Equal([first], app.Open.Select(s => s.Process));
        // A PuTTY killed from outside must lose its tab too; with no tabs left the start page
        // shows.
        first.Kill();
        app.WaitTabs(0);
        Assert.True(app.Page.Visible);
    });

    [Fact]
    public void A_locked_tab_refuses_its_x_and_the_window_close() => Ui.Run(() =>
    {
        Ui.Config(Ui.Raw());
        using var app = new App();
        app.Click("打开");
        app.WaitTabs(1);
        // A point on tab 0's title, left of its close box, used for the double-click that toggles
        // the lock.
        var tab = new Point(app.Tabs.CloseRectangle(0).Left - 30, app.Tabs.Height / 2);
        // The ToolTip's private window holds the hint text last shown.
        var hint = Ui.Get<Control>(Ui.Get<ToolTip>(app.Form, "_hint"), "tooltip_window");

        app.Press(tab, 2);
        Assert.True(app.Open[0].Locked);
        Assert.False(app.Tabs.CloseEnabled);
        // The x of a locked tab only shows a hint mentioning the lock.
        app.Press(App.Center(app.Tabs.CloseRectangle(0)));
        Assert.Contains("锁定", hint.Text);
        // Button index 2 is window close; with a locked tab the form stays visible and its PuTTY
        // keeps running.
        app.Press(app.Sys(2));
        Ui.Pump(500);
        Assert.True(app.Form.Visible);
        Assert.True(Ui.Alive(app.Open.Single().Process));

        // A second double-click unlocks, after which the x closes the tab.
        app.Press(tab, 2);
        Assert.False(app.Open[0].Locked);
        app.Press(App.Center(app.Tabs.CloseRectangle(0)));
        app.WaitTabs(0);
    });

    [Fact]
    public void Window_buttons_close_everything_and_with_a_window_manager_minimize_and_maximize() => Ui.Run(() =>
    {
        Ui.Config(Ui.Raw());
        using (var app = new App())
        {
            app.OpenTwo();
            var processes = app.Open.Select(s => s.Process).ToList();
            // The close button hides the form and ends every PuTTY, with two tabs open.
            app.Press(app.Sys(2));
            Assert.True(Ui.Until(() => !app.Form.Visible && processes.All(p => !Ui.Alive(p))));
        }

        // 最小化和最大化由窗口管理器执行：这里用 openbox。
        using var openbox = Process.Start(new ProcessStartInfo("openbox") { UseShellExecute = false })!;
        try
        {
            // Gives openbox time to start and take over the display before any window is created.
            Ui.Pump(1000);
            NativeMethods.GetScreenSize(out int screenWidth, out _);
            using (var app = new App())
            {
                // 窗口管理器接管着 PuTTY 的窗口时，也要把它嵌进宿主面板（没捕获到时关掉提示框，让断言失败）。
                using var dialogs = new Dialogs().Answer("OK");
                app.Click("打开");
                app.WaitTabs(1);
                // The PuTTY window's parent must be the host panel, so embedding still works while
                // a window manager is running.
                Assert.Equal(Ui.Get<Panel>(app.Form, "_host").Handle, NativeMethods.GetParent(app.Open[0].WindowHandle));
            }
            using (var app = new App())
            {
                // Each check uses a fresh App, so one check's window state cannot affect the next.
                app.Press(app.Sys(0));
                Assert.True(Ui.Until(() => !Ui.Shown(app.Form.Handle), 5000), "最小化");
            }
            using (var app = new App())
            {
                app.Press(app.Sys(1));
                Assert.True(Ui.Until(() => app.Form.Width == screenWidth, 5000), "最大化按钮");
            }
            using (var app = new App())
            {
                // Eighty scaled pixels left of the minimize button's center is blank strip;
                // double-clicking there must maximize like the middle button.
                app.Press(new Point(app.Sys(0).X - Dpi.Px(app.Tabs, 80), app.Tabs.Height / 2), 2);
                Assert.True(Ui.Until(() => app.Form.Width == screenWidth, 5000), "双击空白处");
            }
        }
        finally
        {
            // Killing and waiting in finally keeps openbox from outliving the test, even when an
            // assertion throws.
            openbox.Kill();
            openbox.WaitForExit();
        }
    });

    [Fact]
    public void At_144_dpi_the_window_and_the_strip_are_one_and_a_half_times_larger()
    {
        // Runs the program as its own process under xvfb-run with a 144 dpi screen, outside
        // Ui.Run; --hittest makes it print its measurements to standard output.
        var run = Process.Start(new ProcessStartInfo("xvfb-run",
            $"-a -s \"-screen 0 1920x1080x24 -dpi 144\" mono \"{Path.Combine(AppContext.BaseDirectory, "PuttyTab.exe")}\" --hittest")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        string log = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        Assert.Equal(0, run.ExitCode);
        // 144 dpi is 1.5 times 96, so these values match a 1000 x 640 client area and a strip 40
        // high, each scaled by 1.5.
        Assert.Contains("ClientSize(WinForms) = 1500 x 960", log);
        Assert.Contains("Height=60}", log);
    }
}

/*
 * Runs every test body on one long-lived STA thread fed by a blocking queue, so all forms share a
 * single WinForms synchronization context, and carries any exception back to the waiting test
 * thread. While a body runs, Until and Pump keep messages flowing, and Dialogs answers modal
 * windows from a timer on that same thread. App builds the main window and drives it through
 * private members reached by reflection. Config and the shared loopback Port prepare what the
 * program reads at start-up.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PuttyTab.Tests;

/// <summary>测试辅助：在自己的 UI 线程上运行、抽消息、准备 config.json、回答模态对话框。</summary>
internal static class Ui
{
    /// <summary>
    /// Binding flags wide enough for Get and Call to reach private or static members alike.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Initialized when Ui is first touched, so the UI thread starts once and then serves every
    /// test in the run, one body after another.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = StartUiThread();

    /// <summary>
    /// 所有窗口都在同一个 STA 线程上建（Mono 的 WinForms 同步上下文绑定在第一个用到它的线程上），
    /// 像 Program 一样带 WinForms 同步上下文；异常带回调用方。
    /// </summary>
    public static void Run(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        // The body runs on the UI thread; done is set after the catch, so the caller is released
        // whether the body returned or threw.
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception e) { error = e; }
            done.Set();
        });
        done.Wait();
        // Rethrowing through ExceptionDispatchInfo keeps the stack trace from the UI thread, so a
        // failed Assert reports where it failed inside the body.
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            // Installed before any work runs, so every queued body, and every form it creates,
            // sees the same WinForms context.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Blocks until work arrives; as a background thread it does not keep the test process
            // alive at exit.
            foreach (var item in work.GetConsumingEnumerable()) item();
        }) { IsBackground = true };
        // Apartment state has to be set before Start, which would otherwise throw.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>抽消息直到条件成立；超时返回 false。</summary>
    public static bool Until(Func<bool> done, int timeoutMs = 15000)
    {
        var watch = Stopwatch.StartNew();
        // The condition is checked first, so an already true condition returns at once without
        // pumping; otherwise DoEvents runs pending messages, including Dialogs timer ticks, about
        // every 20 ms.
        while (!done())
        {
            // Returns false rather than throwing; callers wrap it in Assert.True to turn a timeout
            // into a failure.
            if (watch.ElapsedMilliseconds > timeoutMs) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>
    /// A condition that never holds makes Until pump for the full time and drop its false result,
    /// so Pump(500) spends roughly half a second processing messages.
    /// </summary>
    public static void Pump(int ms) => Until(() => false, ms);

    /// <summary>用给定的连接写一份 config.json（为 null 时删掉它，下次启动写示例）。</summary>
    public static void Config(params SessionItem[]? sessions)
    {
        // Config(null) leaves no file at all, while Config() with no arguments gets an empty array
        // rather than null and so saves a config with zero sessions.
        File.Delete(ConfigStore.FilePath);
        if (sessions != null) ConfigStore.Save(new AppConfig { Sessions = sessions.ToList() });
    }

    public static string ConfigText => File.ReadAllText(ConfigStore.FilePath);

    /// <summary>本机上一个只接受连接、不说话的 TCP 端口，给 raw / ssh 连接用；整个测试运行共用。</summary>
    public static readonly int Port = Listen();

    private static int Listen()
    {
        // Port 0 asks the system for any free loopback port; the real number is read back from
        // LocalEndpoint after Start.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static SessionItem Raw(string name = "本机 raw", string group = "测试") =>
        new() { Name = name, Group = group, Host = "127.0.0.1", Port = Port, Protocol = "raw" };

    /// <summary>窗口现在是否可见（WS_VISIBLE）。</summary>
    public static bool Shown(IntPtr hwnd) => (NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_STYLE).ToInt64() & 0x10000000) != 0;

    /// <summary>
    /// Looks the field up on the runtime type with Any; a wrong name makes the null-forgiving
    /// dereference throw, which fails the test.
    /// </summary>
    public static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Any)!.GetValue(target)!;

    public static void Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, Any)!.Invoke(target, args);

    /// <summary>
    /// First throws if no button at any depth under parent has exactly this text.
    /// </summary>
    public static Button Button(Control parent, string text) =>
        All(parent).OfType<Button>().First(b => b.Text == text);

    /// <summary>
    /// Depth-first, each control before its children, so buttons and fields inside nested panels
    /// are found too.
    /// </summary>
    public static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>Mono 的 MessageBox 窗体里的正文。</summary>
    public static string MessageText(Form box) => Get<string>(box, "msgbox_text");

    /// <summary>当前弹出的右键菜单（Mono 的 ToolStripManager 记着所有 ToolStrip）。</summary>
    public static ContextMenuStrip OpenMenu() =>
        ((IEnumerable<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", Any)!.GetValue(null)!)
        .Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);

    public static bool Alive(Process p)
    {
        // HasExited throws InvalidOperationException when no process is associated with the
        // object; that case counts as not alive.
        try { return !p.HasExited; }
        catch (InvalidOperationException) { return false; }
    }
}

/// <summary>
/// 按顺序回答模态对话框：定时器每次把下一步交给最上层的模态窗体（添加/编辑窗、MessageBox、文件对话框）。
/// </summary>
internal sealed class Dialogs : IDisposable
{
    /// <summary>
    /// A WinForms timer ticks on the thread that pumps messages, including inside a modal dialog's
    /// own loop, so steps still run while ShowDialog blocks the code under test.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 300 };
    private readonly Queue<Action<Form>> _steps = new();

    /// <summary>
    /// Message box texts, in the order the Answer steps ran.
    /// </summary>
    public List<string> Messages { get; } = new();

    public Dialogs()
    {
        _timer.Tick += (_, _) =>
        {
            // The last visible modal form is taken as the topmost one; with none showing, or no
            // step left, the tick does nothing and nothing is dequeued.
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (top == null || _steps.Count == 0) return;
            var step = _steps.Dequeue();
            // BeginInvoke runs the step from the form's message queue after the Tick handler has
            // returned, not inside it.
            top.BeginInvoke(new Action(() => step(top)));
        };
        _timer.Start();
    }

    /// <summary>
    /// Steps are used strictly in order, one per tick while a modal form is up, so the chain must
    /// match the sequence of dialogs the tested code will show.
    /// </summary>
    public Dialogs Then(Action<Form> step)
    {
        _steps.Enqueue(step);
        return this;
    }

    /// <summary>记下 MessageBox 的正文并按下按钮。</summary>
    public Dialogs Answer(string button) => Then(box =>
    {
        Messages.Add(Ui.MessageText(box));
        Ui.Button(box, button).PerformClick();
    });

    /// <summary>在添加/编辑窗里填字段（字段名 → 文本），然后按下按钮。</summary>
    public Dialogs Edit(string button, params (string Field, string Text)[] fields) => Then(form =>
    {
        // Each field name is a private member of the form, such as _name or _port, reached through
        // Ui.Get.
        foreach (var (field, text) in fields) Ui.Get<Control>(form, field).Text = text;
        Ui.Button(form, button).PerformClick();
    });

    /// <summary>
    /// Stops the timer so leftover steps cannot fire into later tests.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}

/// <summary>像 Program 那样建出并显示主窗口，找到它的标签条和起始页。</summary>
internal sealed class App : IDisposable
{
    public MainForm Form { get; } = new();
    public TabStrip Tabs { get; }
    public StartPage Page { get; }

    public App()
    {
        // Showing creates handles and lays out the form; the pump afterwards lets start-up
        // messages be processed before tests inspect it.
        Form.Show();
        // Single throws unless exactly one TabStrip, and below exactly one StartPage, sits
        // directly on the form.
        Tabs = Form.Controls.OfType<TabStrip>().Single();
        Page = Form.Controls.OfType<StartPage>().Single();
        Ui.Pump(500);
    }

    /// <summary>
    /// Read through reflection on every access, so it always gives the form's current list of open
    /// sessions.
    /// </summary>
    public List<EmbeddedSession> Open => Ui.Get<List<EmbeddedSession>>(Form, "_open");

    public ListBox List => Page.Controls.OfType<ListBox>().Single();

    public IEnumerable<string> Listed => List.Items.Cast<SessionItem>().Select(s => s.Name);

    public void Click(string button) => Ui.Button(Page, button).PerformClick();

    /// <summary>打开后等到第 count 个标签出现。</summary>
    public void WaitTabs(int count) => Assert.True(Ui.Until(() => Open.Count == count), $"标签数应为 {count}，实际 {Open.Count}");

    /// <summary>用「打开」按钮和「+」菜单各打开一个标签。</summary>
    public void OpenTwo()
    {
        Click("打开");
        WaitTabs(1);
        Press(Center(Tabs.PlusRectangle));
        // Takes the first enabled entry of the plus menu, skipping disabled entries.
        Ui.OpenMenu().Items.OfType<ToolStripMenuItem>().First(i => i.Enabled).PerformClick();
        WaitTabs(2);
    }

    /// <summary>在标签条上按下鼠标左键；clicks 为 2 时是双击（第二次按下后再发 DoubleClick）。</summary>
    public void Press(Point p, int clicks = 1)
    {
        for (int i = 1; i <= clicks; i++)
        {
            // The Clicks count rises 1 then 2, as a real double-click reports its second press.
            Ui.Call(Tabs, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, i, p.X, p.Y, 0));
            Ui.Call(Tabs, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, i, p.X, p.Y, 0));
        }
        if (clicks == 2) Ui.Call(Tabs, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, p.X, p.Y, 0));
        Ui.Pump(200);
    }

    /// <summary>
    /// Integer halves: a rectangle at left 0 and 45 wide has its center x at 22.
    /// </summary>
    public static Point Center(Rectangle r) => new(r.Left + r.Width / 2, r.Top + r.Height / 2);

    /// <summary>右上角三个窗口按钮之一的中心（0 最小化，1 最大化/还原，2 关闭）。</summary>
    public Point Sys(int index) => new(Tabs.Width - Dpi.Px(Tabs, 46) * (3 - index) + Dpi.Px(Tabs, 23), Tabs.Height / 2);

    public void Dispose()
    {
        // ToArray copies the list first so sessions removed while processes die do not disturb the
        // loop; the empty catch ignores processes that already exited.
        foreach (var s in Open.ToArray())
            try { s.Process.Kill(); } catch { }
        Form.Dispose();
        // Pumping after Dispose lets the closing window's messages run before the next test
        // starts.
        Ui.Pump(200);
    }
}

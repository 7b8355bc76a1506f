using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace PuttyTab;

/// <summary>
/// 生成一份「把 PuTTY 终端区域做成带留白边框」的预览截图，用来肉眼对比样式是否合理。
/// 用法：PuttyTab.exe --preview
/// </summary>
internal static class VisualTest
{
    /// <summary>
    /// Runs its own message loop. The timer closes the form after 9 seconds, and FormClosing then
    /// ends the session, or the end of Run does once a start still running has finished.
    /// </summary>
    public static void Run()
    {
        var host = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        var form = new Form
        {
            Text = "PuttyTab 嵌入预览（9 秒后自动关闭）",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            Width = 900,
            Height = 620,
            BackColor = Color.White,
        };
        form.Controls.Add(host);

        EmbeddedSession? session = null;
        System.Threading.Tasks.Task<EmbeddedSession>? start = null;
        var timer = new System.Windows.Forms.Timer { Interval = 9000 };
        timer.Tick += (_, _) => form.Close();
        form.Shown += async (_, _) =>
        {
            // The timer starts on Shown, so the 9 seconds count from when the form is visible.
            timer.Start();
            try
            {
                session = await (start = EmbeddedSession.StartAsync(ConfigStore.Load(), new SessionItem { Name = "预览", Host = "127.0.0.1", Port = 22, Protocol = "ssh" }, host.Handle));
                session.Focus();
                // The 900 ms delay gives the embedded window time to paint. The timer may already
                // have closed the form, so IsDisposed is checked first.
                await System.Threading.Tasks.Task.Delay(900);
                if (!form.IsDisposed) CapturePreview(form, host);
            }
            catch (Exception exception)
            {
                Program.Log(exception);
            }
        };
        form.FormClosing += (_, _) =>
        {
            timer.Stop();
            session?.Close();
        };
        Application.Run(form);
        // The form can close while StartAsync is still running, before FormClosing could see the
        // session. Messages are pumped until the start ends, and the session it gave is closed.
        while (start is { IsCompleted: false })
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
        }
        if (start is { Status: System.Threading.Tasks.TaskStatus.RanToCompletion }) start.Result.Close();
    }

    private static void CapturePreview(Form form, Control host)
    {
        try
        {
            // CopyFromScreen copies whatever is on screen in that rectangle, so the form is
            // brought to the front first.
            form.Activate();
            var screen = host.RectangleToScreen(host.ClientRectangle);
            using var bitmap = new Bitmap(screen.Width, screen.Height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
            }
            bitmap.Save(Path.Combine(AppContext.BaseDirectory, "preview.png"), ImageFormat.Png);
        }
        catch (Exception exception)
        {
            Program.Log(exception);
        }
    }
}

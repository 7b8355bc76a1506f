using System.Drawing;
using System.Text.Json;

namespace PuttyTab.Tests;

/// <summary>config.json 的读写规则。</summary>
public class ConfigRuleTests
{
    [Fact]
    public void First_start_writes_the_three_examples()
    {
        Ui.Config(null);
        var loaded = ConfigStore.Load();
        Assert.Equal(3, loaded.Sessions.Count);
        Assert.Equal(loaded.Sessions.Select(s => s.Name), ConfigStore.Load().Sessions.Select(s => s.Name));
    }

    [Fact]
    public void Hand_written_PasswordText_is_encrypted_and_written_back()
    {
        File.WriteAllText(ConfigStore.FilePath, "{ \"sessions\": [ { \"name\": \"手写\", \"host\": \"h\", \"PasswordEnc\": \"旧\", \"PasswordText\": \"明文 \\\"pw\\\\\" } ] }");
        var item = ConfigStore.Load().Sessions.Single();
        Assert.Equal("明文 \"pw\\", item.Password);
        string disk = Ui.ConfigText;
        Assert.DoesNotContain("PasswordText", disk);
        Assert.DoesNotContain("明文", disk);
        Assert.Equal("明文 \"pw\\", ConfigStore.Load().Sessions.Single().Password);
    }

    [Fact]
    public void A_broken_file_gives_the_defaults_is_logged_and_left_alone()
    {
        string log = Path.Combine(Path.GetDirectoryName(ConfigStore.FilePath)!, "PuttyTab.log");
        File.Delete(log);
        File.WriteAllText(ConfigStore.FilePath, "{ \"Sessions\": [ { \"Name\": ");
        Assert.Equal(3, ConfigStore.Load().Sessions.Count);
        Assert.Equal("{ \"Sessions\": [ { \"Name\": ", Ui.ConfigText);
        Assert.Contains("config.json 读取失败", File.ReadAllText(log));
    }
}

public class SecretStoreTests
{
    [Fact]
    public void Round_trips_and_gives_empty_text_for_what_it_cannot_decrypt()
    {
        string cipher = SecretStore.Protect("密码 p\"w");
        Assert.NotEqual("密码 p\"w", cipher);
        Assert.Equal("密码 p\"w", SecretStore.Unprotect(cipher));
        Assert.Equal("", SecretStore.Unprotect("不是 base64"));
        Assert.Equal("", SecretStore.Unprotect(Convert.ToBase64String(new byte[64])));
    }
}

public class BuildArgumentsTests
{
    [Theory]
    [InlineData("ssh", 22, "u", "k.ppk", "", "", "", "-ssh -l \"u\" -i \"k.ppk\" \"h\"")]
    [InlineData("ssh", 2222, "", "", "", "", "", "-ssh -P 2222 \"h\"")]
    [InlineData("telnet", 23, "u", "k.ppk", "", "", "", "-telnet -P 23 \"h\"")]
    [InlineData("rlogin", 513, "u", "k.ppk", "", "", "", "-rlogin -P 513 -l \"u\" \"h\"")]
    [InlineData("ssh", 22, "u", "", "已存 会话", "-v -A", "", "-load \"已存 会话\" -v -A")]
    [InlineData("raw", 9, "", "", "", "", " a\"b\\", "-raw -P 9 \"h\" -pw \" a\\\"b\\\\\"")]
    public void Follows_the_protocol_rules(string protocol, int port, string user, string key, string saved, string extra, string password, string expected)
    {
        var item = new SessionItem
        {
            Host = " h ", Port = port, Protocol = protocol, User = user, KeyFile = key,
            PuttySession = saved, ExtraArgs = extra, Password = password,
        };
        Assert.Equal(expected, EmbeddedSession.BuildArguments(item));
    }
}

public class PuttyLocatorTests
{
    [Fact]
    public void Configured_path_then_program_folder_then_PATH()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "locator-" + Guid.NewGuid())).FullName;
        string onPath = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "bin")).FullName, "putty.exe");
        string chosen = Path.Combine(dir, "chosen.exe");
        string beside = Path.Combine(AppContext.BaseDirectory, "putty.exe");
        string? oldPath = Environment.GetEnvironmentVariable("PATH");
        File.WriteAllText(onPath, "");
        File.WriteAllText(chosen, "");
        try
        {
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(onPath));
            Assert.Equal(chosen, PuttyLocator.Resolve(new AppConfig { PuttyPath = $" \"{chosen}\" " }));
            Assert.Equal(onPath, PuttyLocator.Resolve(new AppConfig { PuttyPath = Path.Combine(dir, "missing.exe") }));
            File.WriteAllText(beside, "");
            Assert.Equal(beside, PuttyLocator.Resolve(new AppConfig()));
            // 相对路径按程序目录解析，而不是当前目录。
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "putty.exe"), PuttyLocator.Resolve(new AppConfig { PuttyPath = "putty.exe" }));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", oldPath);
            File.Delete(beside);
            Directory.Delete(dir, true);
        }
    }
}

public class TabStripTests
{
    [Fact]
    public void Hit_lock_and_close_rules() => Ui.Run(() =>
    {
        using var strip = new TabStrip { Width = 900, Height = 40 };
        void Press(Point p, int clicks = 1)
        {
            Ui.Call(strip, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, clicks, p.X, p.Y, 0));
            if (clicks == 2) Ui.Call(strip, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, p.X, p.Y, 0));
        }

        strip.SetState(["普通", "锁定"], [false, true], 0, false, false);
        var events = new List<string>();
        strip.TabSelected += i => events.Add("select " + i);
        strip.TabClosed += i => events.Add("close " + i);
        strip.TabLockToggled += i => events.Add("lock " + i);
        strip.PlusClicked += () => events.Add("plus");
        strip.CloseBlocked += () => events.Add("blocked");
        strip.CaptionDragRequested += () => events.Add("drag");
        strip.CaptionDoubleClicked += () => events.Add("caption double");
        strip.SysClicked += c => events.Add(c.ToString());

        Assert.Equal(TabHit.TabClose, strip.Hit(App.Center(strip.CloseRectangle(0)), out int index));
        Assert.Equal(0, index);
        Assert.Equal(TabHit.Tab, strip.Hit(App.Center(strip.CloseRectangle(1)), out index));
        Assert.Equal(1, index);
        Assert.Equal(TabHit.Plus, strip.Hit(App.Center(strip.PlusRectangle), out _));
        Assert.Equal(TabHit.None, strip.Hit(new Point(600, 20), out index));
        Assert.Equal(-1, index);

        Press(App.Center(strip.CloseRectangle(0)));
        Press(App.Center(strip.CloseRectangle(1)));
        Press(new Point(strip.CloseRectangle(1).Left - 20, 20));
        Press(new Point(strip.CloseRectangle(1).Left - 20, 20), 2);
        Press(App.Center(strip.PlusRectangle));
        Press(new Point(600, 20));
        Press(new Point(600, 20), 2);
        Press(new Point(900 - 46 * 3 + 10, 20));
        Press(new Point(900 - 46 * 2 + 10, 20));
        Press(new Point(900 - 10, 20));
        strip.SetState(["普通"], [false], 0, true, true);
        Press(new Point(900 - 10, 20));
        Assert.Equal(["close 0", "close 1", "select 1", "lock 1", "plus", "drag", "caption double", "Minimize", "Restore", "blocked", "Close"], events);
    });
}

/*
 * Shows a modal dialog that edits one session and builds a new SessionItem from its fields. The
 * constructor lays out every control in fixed logical pixels and, when given a source item, fills
 * the fields from it. It defaults the port to 22 for a new item. When the dialog is first shown,
 * ApplyDpi scales the whole form once by the monitor factor. TryAccept validates the input before
 * setting Result and closing with OK. Cancel or an unaccepted close leaves Result as an empty
 * SessionItem.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PuttyTab;

/// <summary>
/// 编辑一条 PuTTY 会话。字段只覆盖常用项，其余放在「附加参数」里原样透传。
/// </summary>
internal sealed class SessionEditForm : Form
{
    private readonly TextBox _name = new();
    private readonly TextBox _group = new();
    private readonly TextBox _host = new();
    private readonly TextBox _port = new();
    private readonly TextBox _user = new();
    private readonly TextBox _password = new();
    private readonly TextBox _key = new();
    private readonly TextBox _puttySession = new();
    private readonly TextBox _extra = new();
    private readonly ComboBox _protocol = new();
    private readonly CheckBox _showPassword = new();

    public SessionItem Result { get; private set; } = new();

    public SessionEditForm(SessionItem? source)
    {
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Text = source is null ? "添加连接" : "编辑连接";
        Font = Dpi.UiFont(9f);
        BackColor = Color.White;
        // 添加/编辑小窗是逻辑像素设计的，真正的 DPI 变换等窗口显示出来、有了当前 DPI 再做。
        _scale = 1f;
        // Because `_scale` is 1, S only rounds here, so the client area is 570 x 366 logical
        // pixels until OnShown scales it.
        ClientSize = new Size(S(570), S(366));

        AddLabel("名称 *", S(24), S(26));
        AddInput(_name, S(118), S(26), S(180));
        AddLabel("分组", S(320), S(26));
        AddInput(_group, S(396), S(26), S(150));

        AddLabel("主机 *", S(24), S(68));
        AddInput(_host, S(118), S(68), S(180));
        AddLabel("端口", S(320), S(68));
        AddInput(_port, S(396), S(68), S(150));

        AddLabel("协议", S(24), S(110));
        _protocol.DropDownStyle = ComboBoxStyle.DropDownList;
        // The order matters. Index 0 is the ssh default, and the constructor looks up a saved
        // protocol's position in this list.
        _protocol.Items.AddRange(["ssh", "telnet", "raw", "rlogin"]);
        _protocol.SelectedIndex = 0;
        Place(_protocol, S(118), S(110), S(180));
        AddLabel("用户名", S(320), S(110));
        AddInput(_user, S(396), S(110), S(150));

        AddLabel("密码", S(24), S(152));
        _password.UseSystemPasswordChar = true;
        AddInput(_password, S(118), S(152), S(150));
        _showPassword.Text = "显示";
        _showPassword.Font = Dpi.UiFont(9f);
        _showPassword.BackColor = Color.White;
        Place(_showPassword, S(274), S(152), S(58));
        // Ticking Show turns off the masking. Unticking restores it.
        _showPassword.CheckedChanged += (_, _) => _password.UseSystemPasswordChar = !_showPassword.Checked;
        var passwordHint = new Label
        {
            Text = "用当前 Windows 账号加密保存，留空则连接时手输",
            ForeColor = Color.FromArgb(130, 136, 146),
            Font = Dpi.UiFont(9f),
            AutoSize = false,
        };
        Place(passwordHint, S(340), S(152), S(206), S(26));

        AddLabel("密钥 .ppk", S(24), S(194));
        AddInput(_key, S(118), S(194), S(150));
        var keyBrowse = new Button { Text = "…", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(245, 247, 250), Font = Dpi.UiFont(9f, bold: true) };
        Place(keyBrowse, S(274), S(194), S(32));
        keyBrowse.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "PuTTY 私钥 (*.ppk)|*.ppk|所有文件 (*.*)|*.*", Title = "选择 .ppk 私钥文件" };
            if (dialog.ShowDialog(this) == DialogResult.OK) _key.Text = dialog.FileName;
        };
        AddLabel("PuTTY 会话", S(320), S(194));
        AddInput(_puttySession, S(396), S(194), S(150));

        AddLabel("附加参数", S(24), S(236));
        AddInput(_extra, S(118), S(236), S(428));
        var extraHint = new Label
        {
            Text = "填写「PuTTY 会话」时会用 -load 载入已保存的会话，主机/端口等字段将被忽略。",
            ForeColor = Color.FromArgb(130, 136, 146),
            Font = Dpi.UiFont(9f),
            AutoSize = false,
        };
        Place(extraHint, S(118), S(270), S(440), S(24));

        var ok = new Button { Text = "确定", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(47, 111, 208), ForeColor = Color.White, Font = Dpi.UiFont(9f, bold: true) };
        var cancel = new Button { Text = "取消", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(245, 247, 250), Font = Dpi.UiFont(9f), DialogResult = DialogResult.Cancel };
        Place(ok, S(360), S(310), S(88));
        Place(cancel, S(458), S(310), S(88));
        // The OK button has no DialogResult of its own, so Enter or a click only runs TryAccept,
        // and the dialog closes only when validation succeeds.
        AcceptButton = ok;
        CancelButton = cancel;
        ok.Click += (_, _) => TryAccept();

        if (source is not null)
        {
            _name.Text = source.Name;
            _group.Text = source.Group;
            _host.Text = source.Host;
            _port.Text = source.Port.ToString();
            _user.Text = source.User;
            _password.Text = source.Password;
            _key.Text = source.KeyFile;
            _puttySession.Text = source.PuttySession;
            _extra.Text = source.ExtraArgs;
            // The lookup is an exact string match. An unknown or differently cased protocol, such
            // as "SSH", gives -1 and falls back to ssh.
            int protocol = _protocol.Items.IndexOf(source.Protocol);
            _protocol.SelectedIndex = protocol >= 0 ? protocol : 0;
        }
        else
        {
            // Only a new item gets the default port. An edited item shows its stored port even if
            // it is outside the valid range.
            _port.Text = "22";
        }
    }

    /// <summary>等窗口出来、有了当前显示器的 DPI，再对布局做缩放。</summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ApplyDpi();
        _name.Focus();
    }

    private void ApplyDpi()
    {
        // The flag makes scaling happen once, because scaling the form again would multiply it by
        // the factor a second time.
        if (_scaled) return;
        _scaled = true;
        float factor = Dpi.Factor(this);
        // Factors within 0.01 of 1 skip scaling. At 1.5 the 570-pixel client width becomes 855 and
        // every child is scaled with it.
        if (Math.Abs(factor - 1f) > 0.01f) Scale(new SizeF(factor, factor));
    }
    private bool _scaled;

    private float _scale = 1f;
    /// <summary>
    /// Rounds to the nearest pixel, so with `_scale` at 1.25 a value of 26 gives 33.
    /// </summary>
    private int S(int v) => (int)Math.Round(v * _scale);

    private void AddLabel(string text, int x, int y)
    {
        var label = new Label
        {
            Text = text,
            ForeColor = Color.FromArgb(70, 78, 90),
            Font = Dpi.UiFont(9f),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoSize = false,
        };
        // Labels in the left column at x 24 get 88 pixels, and those in the right column at x 320
        // get 70, so they stop before the inputs at 118 and 396.
        Place(label, x, y, x < S(200) ? S(88) : S(70), S(26));
    }

    private void AddInput(TextBox box, int x, int y, int width)
    {
        box.Font = Dpi.UiFont(9f);
        box.BorderStyle = BorderStyle.FixedSingle;
        Place(box, x, y, width, S(26));
    }

    private void Place(Control c, int x, int y, int width, int? height = null)
    {
        c.Location = new Point(x, y);
        c.Size = new Size(width, height ?? S(26));
        Controls.Add(c);
    }

    private void TryAccept()
    {
        string name = _name.Text.Trim();
        string host = _host.Text.Trim();
        string saved = _puttySession.Text.Trim();
        if (name.Length == 0) { Warn("请填写名称。", _name); return; }
        if (host.Length == 0 && saved.Length == 0) { Warn("请填写主机地址，或填写一个已保存的 PuTTY 会话名。", _host); return; }
        // The port is checked even when a saved PuTTY session is given and the host is left empty.
        // Text like "0", "70000" or "abc" is rejected.
        if (!int.TryParse(_port.Text.Trim(), out int port) || port is < 1 or > 65535) { Warn("端口需要是 1 到 65535 之间的数字。", _port); return; }
        // The password is stored exactly as typed, so leading and trailing spaces are kept. Every
        // other text field is trimmed.
        Result = new SessionItem
        {
            Name = name,
            Group = _group.Text.Trim(),
            Host = host,
            Port = port,
            Protocol = _protocol.SelectedItem as string ?? "ssh",
            User = _user.Text.Trim(),
            Password = _password.Text,
            KeyFile = _key.Text.Trim(),
            PuttySession = saved,
            ExtraArgs = _extra.Text.Trim(),
        };
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Warn(string message, Control focus)
    {
        MessageBox.Show(this, message, "PuttyTab", MessageBoxButtons.OK, MessageBoxIcon.Information);
        focus.Focus();
        // Clearing DialogResult keeps the dialog open after a failed check, so the user can
        // correct the field that was focused.
        DialogResult = DialogResult.None;
    }
}

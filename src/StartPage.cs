using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PuttyTab;

/// <summary>起始页：已保存连接的列表（名称 + 说明）和一排操作按钮。</summary>
internal sealed class StartPage : Panel
{
    private readonly ListBox _list = new()
    {
        Dock = DockStyle.Fill,
        DrawMode = DrawMode.OwnerDrawFixed,
        BorderStyle = BorderStyle.None,
        IntegralHeight = false,
        BackColor = Color.White,
    };
    private readonly FlowLayoutPanel _buttons = new() { Dock = DockStyle.Top, WrapContents = false, BackColor = Color.White };
    private readonly Font _nameFont = Dpi.UiFont(10.5f, bold: true);
    private readonly Font _detailFont = Dpi.UiFont(9f);

    public event Action<SessionItem>? OpenRequested;
    public event Action? AddRequested;
    public event Action? EditRequested;
    public event Action? DeleteRequested;
    public event Action? SettingsRequested;

    public StartPage()
    {
        BackColor = Color.White;
        AddButton("打开", OpenSelected, primary: true);
        AddButton("添加", () => AddRequested?.Invoke());
        AddButton("编辑", () => EditRequested?.Invoke());
        AddButton("删除", () => DeleteRequested?.Invoke());
        AddButton("PuTTY 路径…", () => SettingsRequested?.Invoke());

        _list.DrawItem += DrawItem;
        _list.DoubleClick += (_, _) => OpenSelected();
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter || Selected is null) return;
            e.Handled = true;
            OpenSelected();
        };
        // 先加 Fill 的列表，再加 Top 的按钮条，按钮条才会占据顶部。
        Controls.Add(_list);
        Controls.Add(_buttons);
        ApplyDpi();
    }

    public SessionItem? Selected => _list.SelectedItem as SessionItem;

    private void OpenSelected()
    {
        if (Selected is { } item) OpenRequested?.Invoke(item);
    }

    /// <summary>重新填充列表；原来选中的项还在就继续选中它，否则停在原来的位置。</summary>
    public void SetSessions(List<SessionItem> sessions)
    {
        SessionItem? selected = Selected;
        int index = _list.SelectedIndex;
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (SessionItem s in sessions) _list.Items.Add(s);
        _list.EndUpdate();
        int keep = selected is null ? -1 : sessions.IndexOf(selected);
        if (keep < 0) keep = Math.Max(0, Math.Min(index, sessions.Count - 1));
        _list.SelectedIndex = sessions.Count == 0 ? -1 : keep;
    }

    public void FocusList() => _list.Focus();

    /// <summary>按当前 DPI 重新设定行高、按钮和边距。</summary>
    public void ApplyDpi()
    {
        int pad = Dpi.Px(this, 16);
        Padding = new Padding(pad, 0, pad, pad);
        _buttons.Padding = new Padding(0, Dpi.Px(this, 12), 0, Dpi.Px(this, 8));
        _buttons.Height = Dpi.Px(this, 60);
        foreach (Control b in _buttons.Controls)
        {
            b.Size = new Size(Dpi.Px(this, b.Text.Length > 2 ? 120 : 88), Dpi.Px(this, 32));
            b.Margin = new Padding(0, 0, Dpi.Px(this, 10), 0);
        }
        _list.ItemHeight = Dpi.Px(this, 56);
        _list.Invalidate();
    }

    private void AddButton(string text, Action click, bool primary = false)
    {
        var button = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            Font = Dpi.UiFont(9f, bold: primary),
            BackColor = primary ? Color.FromArgb(47, 111, 208) : Color.FromArgb(245, 247, 250),
            ForeColor = primary ? Color.White : Color.FromArgb(40, 46, 56),
        };
        button.Click += (_, _) => click();
        _buttons.Controls.Add(button);
    }

    private void DrawItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _list.Items.Count) return;
        var item = (SessionItem)_list.Items[e.Index];
        bool selected = (e.State & DrawItemState.Selected) != 0;
        var bounds = e.Bounds;
        using (var back = new SolidBrush(selected ? Color.FromArgb(228, 238, 252) : Color.White))
            e.Graphics.FillRectangle(back, bounds);
        using (var line = new Pen(Color.FromArgb(236, 238, 242)))
            e.Graphics.DrawLine(line, bounds.Left, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);

        int pad = Dpi.Px(this, 14), half = bounds.Height / 2;
        const TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        TextRenderer.DrawText(e.Graphics, item.Name, _nameFont,
            new Rectangle(bounds.Left + pad, bounds.Top + Dpi.Px(this, 7), bounds.Width - 2 * pad, half),
            Color.FromArgb(30, 35, 45), flags);
        TextRenderer.DrawText(e.Graphics, item.Subtitle, _detailFont,
            new Rectangle(bounds.Left + pad, bounds.Top + half + Dpi.Px(this, 2), bounds.Width - 2 * pad, half - Dpi.Px(this, 2)),
            Color.FromArgb(110, 118, 130), flags);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _nameFont.Dispose();
            _detailFont.Dispose();
        }
        base.Dispose(disposing);
    }
}

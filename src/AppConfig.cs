using System.Collections.Generic;

namespace PuttyTab;

/// <summary>程序配置：PuTTY 路径、显示偏移以及会话列表。</summary>
public sealed class AppConfig
{
    /// <summary>
    /// 嵌入窗口顶部的像素微调量。
    /// 是微调而非边距控制——边距由 <see cref="Padding"/> 控制。
    /// </summary>
    public int EmbedTopOffset { get; set; }

    /// <summary>
    /// 均匀显示边距（96 DPI 下的像素数，高 DPI 下按比例放大）。
    /// </summary>
    public int Padding { get; set; } = 10;

    /// <summary>隐藏嵌入的 PuTTY 窗口右侧的滚动条。</summary>
    public bool HideScrollbar { get; set; } = true;

    /// <summary>留空时依次搜索程序目录、PATH、Program Files；也可填完整路径或相对程序目录的路径。</summary>
    public string PuttyPath { get; set; } = "";

    /// <summary>
    /// An explicit null in the JSON leaves this null after deserializing; ConfigStore.Load replaces
    /// it with an empty list.
    /// </summary>
    public List<SessionItem> Sessions { get; set; } = new();
}

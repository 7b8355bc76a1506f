using System;
using System.Drawing;
using System.Windows.Forms;

namespace PuttyTab;

/// <summary>当前窗口 DPI 的尺寸换算。</summary>
internal static class Dpi
{
    public static float Factor(Control control)
    {
        // The window's DPI is only read once the handle exists; before that 96 is assumed.
        // Example: 144 DPI gives 1.5, so Px(10) is 15.
        int dpi = control.IsHandleCreated ? (int)NativeMethods.GetDpiForWindow(control.Handle) : 96;
        return dpi <= 0 ? 1 : dpi / 96f;
    }

    public static int Px(Control control, int value) =>
        (int)Math.Round(value * Factor(control));

    public static Font UiFont(float point = 9f, bool bold = false) =>
        new Font("Microsoft YaHei UI", point, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);

    public static Font MonoFont(float point = 9f) =>
        new Font("Consolas", point, FontStyle.Regular, GraphicsUnit.Point);
}

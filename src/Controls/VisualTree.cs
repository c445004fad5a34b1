using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace JallaVo.Controls;

/// <summary>可视树小工具，页面以 <c>using static JallaVo.Controls.VisualTree;</c> 直接调用。</summary>
internal static class VisualTree
{
    /// <summary>
    /// 从 <paramref name="node"/>（含自身）往上找第一个 <typeparamref name="T"/>；找不到返回 null。
    /// </summary>
    public static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node != null)
        {
            if (node is T hit) return hit;
            // Visuals use the visual parent. Other nodes, such as a Run inside a TextBlock, are not
            // visuals and use the logical parent.
            node = node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        }
        return null;
    }
}

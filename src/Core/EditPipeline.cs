using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;

namespace JallaVo.Core
{
    /// <summary>ドキュメントツールの種類</summary>
    public enum EditToolKind { Erase, Image, Text }
    /// <summary>消しゴム塗り潰しの種類</summary>
    public enum EraseFillKind { Transparent, Color }
    /// <summary>選択ツールの種類</summary>
    public enum SelectionModeKind { Rect, Free }
}

/*
 * Defines the data for clipping a frame sequence: a per-frame entry that notifies bindings only
 * when its two badge visibility properties change, a clip step whose selection is fractional
 * relative to the previous step's result, and a comparer that sorts frame paths in natural order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using JallaVo;
using JallaVo.Core;

namespace JallaVo.Tools
{
    /// <summary>帧序列裁剪中的一帧：路径、名称、缩略图、像素数据、尺寸与基准帧标记。</summary>
    internal sealed class ClipSource : INotifyPropertyChanged
    {
        public string Path { get; set; } = ""; public string Name { get; set; } = "";
        public BitmapSource Thumbnail { get; set; }
        public NativeImage Pixel { get; set; }     // 像素数据
        public BitmapSource Bitmap { get; set; }   // 预览位图
        public int Width { get; set; }
        public int Height { get; set; }
        public string SizeText { get; set; } = "";
        public bool IsBase { get; set; }
        private Visibility _baseBadge = Visibility.Hidden;
        /// <summary>
        /// An equal value returns early, so no redundant PropertyChanged is raised.
        /// </summary>
        public Visibility BaseBadgeVisible { get => _baseBadge; set { if (_baseBadge == value) return; _baseBadge = value; OnChanged(nameof(BaseBadgeVisible)); } }
        private Visibility _setBase = Visibility.Collapsed;
        public Visibility SetBaseVisible { get => _setBase; set { if (_setBase == value) return; _setBase = value; OnChanged(nameof(SetBaseVisible)); } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }
    }

    /// <summary>一步裁剪：选区占上一步结果的比例（0~1），Remove 为删除该区域（否则保留）。</summary>
    internal readonly record struct ClipStep(double X, double Y, double W, double H, bool Remove);

    /// <summary>帧路径排序：自然序（10 不排在 2 前），序列命名如 a_3.png、a_10.png 顺序要符合直觉。
    /// Compare 无共享可变状态。</summary>
    internal sealed class NaturalComparer : IComparer<string>
    {
        /// <summary>
        /// Compare keeps no state, so one shared instance serves every sort.
        /// </summary>
        public static readonly NaturalComparer Instance = new NaturalComparer();
        public int Compare(string a, string b)
        {
            // Null is treated as empty, so null and "" compare equal.
            a ??= ""; b ??= "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int s1 = i, s2 = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Digit runs are compared as text rather than parsed, so long runs cannot
                    // overflow. Leading zeros are trimmed, so "007" and "7" tie, and a run of
                    // zeros becomes empty.
                    string x = a[s1..i].TrimStart('0'), y = b[s2..j].TrimStart('0');
                    // A longer trimmed run is the larger number. For "2" against "10", the lengths
                    // are 1 and 2, giving -1, so 2 sorts first.
                    int n = x.Length != y.Length ? x.Length - y.Length : string.CompareOrdinal(x, y);
                    if (n != 0) return n;
                }
                else
                {
                    // Non-digits are compared one character at a time, ignoring case.
                    int c = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.OrdinalIgnoreCase);
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // Ties fall back to total length. For "a_1" against "a_01", the result is 3 - 4, so
            // "a_1" comes first.
            return a.Length - b.Length;
        }
    }

}

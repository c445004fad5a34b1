/*
 * Holds one row of the conversion list: the source file, which is fixed at import, and the
 * conversion result, which changes after each run. Only the result properties raise change
 * notifications, so a bound view updates when a conversion finishes or results are reset.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace JallaVo.Tools;

/// <summary>
/// 音频格式转换的单条列表（导入文件 + 转换结果）。
/// 视图用 <c>INotifyPropertyChanged</c> 随结果刷新。
/// </summary>
public class AudioTransferItem : INotifyPropertyChanged
{
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    /// <summary>
    /// FilePath, FileName and SizeText raise no notification, so they must be set before the item
    /// is added to a bound list.
    /// </summary>
    public string SizeText { get; set; } = "";      // 导入时一次性算好的「大小 · 格式」
    private string _metaText = "";
    public string MetaText   { get => _metaText;   set { _metaText = value;   OnChanged(); } }
    private double _progress;
    public double Progress   { get => _progress;   set { _progress = value;   OnChanged(); } }
    private string _status = "";
    public string Status     { get => _status;     set { _status = value;     OnChanged(); } }
    private Brush? _statusBrush;
    public Brush? StatusBrush { get => _statusBrush; set { _statusBrush = value; OnChanged(); } }
    private string _outSizeText = "";
    public string OutSizeText { get => _outSizeText; set { _outSizeText = value; OnChanged(); } }
    private byte[]? _output;
    public byte[]? Output     { get => _output;     set { _output = value;     OnChanged(); } }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnChanged()
    {
        // An empty property name tells WPF bindings that every property may have changed, so all
        // of them refresh on any single change.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
    }
}

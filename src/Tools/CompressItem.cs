/*
 * Holds one image file's data for a WPF list: input facts are plain properties, and compression
 * results raise change notifications so bound views refresh as each is assigned.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace JallaVo.Tools;

public class CompressItem : INotifyPropertyChanged
{
    /// <summary>
    /// These input properties raise no notification, so values changed after binding do not reach
    /// the view.
    /// </summary>
    public string FilePath     { get; set; } = "";
    public string FileName     { get; set; } = "";
    public string SizeText     { get; set; } = "";
    public long   OriginalBytes { get; set; }
    public long   Pixels       { get; set; }
    public BitmapSource? Thumbnail { get; set; }

    /// <summary>
    /// Null until a compressed result is assigned.
    /// </summary>
    private string? _outputPath;
    public string? OutputPath
    {
        get => _outputPath;
        set { _outputPath = value; OnChanged(); }
    }

    private long _outBytes;
    public long OutBytes
    {
        get => _outBytes;
        set { _outBytes = value; OnChanged(); }
    }

    private string _ratioText = "";
    public string RatioText
    {
        get => _ratioText;
        set { _ratioText = value; OnChanged(); }
    }

    private string _detailText = "";
    public string DetailText
    {
        get => _detailText;
        set { _detailText = value; OnChanged(); }
    }

    private string _status = "";
    public string Status
    {
        get => _status;
        set { _status = value; OnChanged(); }
    }

    private BitmapSource? _preview;
    public BitmapSource? Preview
    {
        get => _preview;
        set { _preview = value; OnChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// An empty property name tells WPF bindings that every property may have changed, so each
    /// setter refreshes all bindings on the item, not just its own.
    /// </summary>
    private void OnChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
}

/*
 * Holds one decoded image (its path, display name, bitmap, raw BGRA pixel bytes and size) together
 * with a palette list. Only IsActive raises change notifications.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace JallaVo.Tools;

// One loaded image and its tapped palette.
public class RecolorFile : INotifyPropertyChanged
{
    public required string Path { get; init; }
    public required string DisplayName { get; init; }
    public required BitmapSource Source { get; init; }
    public required byte[] Bgra { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public List<(byte r, byte g, byte b)> Palette { get; } = new();

    private bool _isActive;
    /// <summary>
    /// An empty property name tells WPF bindings that every property may have changed.
    /// </summary>
    public bool IsActive { get => _isActive; set { if (_isActive != value) { _isActive = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("")); } } }
    public event PropertyChangedEventHandler? PropertyChanged;
}

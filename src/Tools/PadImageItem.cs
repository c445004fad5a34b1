using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace JallaVo.Tools
{
    /// <summary>
    /// 图片列表项：路径、缩略图、处理结果与选中状态。
    /// </summary>
    public class PadImageItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Only IsSelected raises PropertyChanged; the other properties are set without notifying,
        /// so bindings to them see a new value only if it was assigned before the binding read it.
        /// </summary>
        private bool _isSelected;

        /// <summary> 文件路径。 </summary>
        public string FilePath { get; set; } = "";

        /// <summary> 带扩展名的文件名。 </summary>
        public string FileName { get; set; } = "";

        /// <summary> 文件大小文案。 </summary>
        public string SizeText { get; set; } = "";

        /// <summary> 缩略图。 </summary>
        public BitmapSource? Thumbnail { get; set; }

        /// <summary> 显示用图片。 </summary>
        public BitmapSource? Display { get; set; }

        /// <summary> 解码后的图片。 </summary>
        public BitmapSource? Decoded { get; set; }

        /// <summary> 处理结果。 </summary>
        public BitmapSource? Result { get; set; }

        /// <summary> 处理结果的显示用图片。 </summary>
        public BitmapSource? ResultDisplay { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Skipping equal values keeps repeated selection sweeps from raising change events
                // for items that did not change.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}

using System.ComponentModel;
using System.Windows.Media.Imaging;
using static JallaVo.Core.Watermark;

namespace JallaVo.Tools
{
    /// <summary>
    /// Holds one image file with its decoded bitmap and pixel size. Only IsActive can change after
    /// creation, and only it raises PropertyChanged, so bound views see selection changes and
    /// nothing else.
    /// </summary>
    public class WmFile : INotifyPropertyChanged
    {
        private bool _isActive;
        public required string Path
        {
            get;
            init;
        }
        public required string DisplayName
        {
            get;
            init;
        }
        public required BitmapSource Source
        {
            get;
            init;
        }
        public required int Width
        {
            get;
            init;
        }
        public required int Height
        {
            get;
            init;
        }
        public bool IsActive
        {
            get => this._isActive;
            set
            {
                // The early return means listeners hear only real changes; setting true twice
                // fires the event once.
                if (this._isActive == value)
                    return;

                this._isActive = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WmFile.IsActive)));
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Pairs a result with its source path and name and a required preview bitmap; the detail
    /// bitmap stays null until assigned.
    /// </summary>
    public class WmResult : INotifyPropertyChanged
    {
        private bool _isActive;
        public required string SourcePath
        {
            get;
            init;
        }
        public required string SourceName
        {
            get;
            init;
        }
        public required string DisplayName
        {
            get;
            init;
        }
        public required BitmapSource Preview
        {
            get;
            init;
        }
        /// <summary>
        /// Detail can be set after construction but raises no notification, so a bound view won't
        /// refresh when it changes.
        /// </summary>
        public BitmapSource? Detail
        {
            get;
            set;
        }
        /// <summary>
        /// Like Detail, assigning the options raises no event.
        /// </summary>
        internal Options? Opt
        {
            get;
            set;
        }
        public bool IsActive
        {
            get => this._isActive;
            set
            {
                if (this._isActive == value)
                    return;

                this._isActive = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WmResult.IsActive)));
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}

/*
 * Holds file entries, each with a path and a name, in an observable list that a view can bind to.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace JallaVo.Tools
{
    public class ImageFileItem
    {
        public string FilePath { get; set; } = "";
        public string FileName { get; set; } = "";
    }

    public class ImageBrightnessViewModel
    {
        /// <summary>
        /// Get-only, so bindings keep this one instance; add and remove raise change notifications.
        /// </summary>
        public ObservableCollection<ImageFileItem> Files { get; } = new ObservableCollection<ImageFileItem>();
    }
}

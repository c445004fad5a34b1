/*
 * Renames a batch of image files, either by adding a prefix and suffix or by trimming, keeping or
 * replacing characters of each name's stem, and previews the results before renaming in place or
 * copying. Files come in through Add, which is used by the file dialog, drag-drop and the restored
 * last selection; Add dedupes and builds the RenameItem rows that both lists share. Compute
 * rebuilds every NewName and Status from the current mode and rule boxes. The _generated flag
 * controls whether the preview is shown and whether Ready passes. Add, remove and rename-in-place
 * clear it, and Generate sets it after checking the parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JallaVo.Core;

namespace JallaVo.Tools;

public partial class ImageRenameControl : UserControl
{
    /// <summary>
    /// Extensions are stored in lowercase, and Valid lowercases the incoming extension, so a file
    /// named "A.PNG" still matches.
    /// </summary>
    private static readonly string[] Exts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tiff", ".ico" };
    private static readonly Brush ThemeBlue = Frozen(Color.FromRgb(0x63, 0x66, 0xF1));
    private static readonly Brush TabBlack = Frozen(Color.FromRgb(0x1D, 0x29, 0x39));

    /// <summary>
    /// Both FileList and PreviewList bind to this collection, and RenameItem raises no change
    /// notifications, so Refresh calls Items.Refresh on both lists after any NewName or Status
    /// edit.
    /// </summary>
    private readonly ObservableCollection<RenameItem> _items = new();
    /// <summary>
    /// _add chooses between the prefix/suffix rule and the operation rules. _generated is true only
    /// after Generate or a snapshot, until the list changes or an in-place rename finishes.
    /// </summary>
    private bool _add = true, _generated;
    /// <summary>
    /// The rule and operation handlers return early until the constructor sets this flag, so
    /// Compute never runs against controls that are not yet wired.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// A frozen brush is immutable and can be shared as a static across the control and across
    /// threads.
    /// </summary>
    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>
    /// Clears the items and rule boxes, then runs UpdateMode so that names are recomputed with
    /// blank rules before the lists refresh.
    /// </summary>
    public void ResetPage()
    {
        _items.Clear(); _add = true; _generated = false;
        PrefixBox.Text = ""; SuffixBox.Text = ""; NumberBox.Text = ""; FindBox.Text = ""; ReplaceBox.Text = "";
        OperationBox.SelectedIndex = 0; UpdateMode(); Refresh();
        StatusText.Text = "就绪";
    }

    // Queues one image and fills prefix/suffix so a snapshot shows a generated rename.
    internal void PrepareForSnapshot(string path)
    {
        Add(new[] { path });
        PrefixBox.Text = "icon_"; SuffixBox.Text = "_48";
        Compute(); _generated = true; Refresh(); StatusText.Text = "重命名规则应用完成";
    }
    public ImageRenameControl()
    {
        InitializeComponent();
        FileList.ItemsSource = _items;
        PreviewList.ItemsSource = _items;
        // The flag is set before UpdateMode so the first Compute and rule preview are not skipped
        // by the handler guards.
        _initialized = true; UpdateMode();
        // The predicate reports whether items are already loaded, next to the callback that
        // reloads the last selection.
        SelectionRestore.Attach(this, () => _items.Count > 0, RestoreLastSelection);
    }

    // Repopulate from the last selection via Add(), the same path as the 添加文件 button
    // and drag-drop (dedupes, sorts, refreshes, publishes the selection).
    private void RestoreLastSelection()
    {
        var imgs = LastSelection.GetImages();
        if (imgs.Count > 0) { Add(imgs); }
    }

    private void OnAddFiles(object sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Title = "选择要重命名的图片", Multiselect = true, Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tiff;*.ico" };
        if (d.ShowDialog() == true) Add(d.FileNames);
    }

    private static bool Valid(string p) => File.Exists(p) && Exts.Contains(Path.GetExtension(p).ToLowerInvariant());
    private void Add(IEnumerable<string> paths)
    {
        var n = 0;
        // Only existing files with an accepted extension are kept. They are sorted by file name
        // within this batch only, so they are appended after the items already in the list.
        foreach (var p in paths.Where(Valid).OrderBy(Path.GetFileName))
        {
            // The path check ignores case, and each new item is added at once, so a path that
            // appears twice in one batch is also skipped.
            if (_items.Any(x => string.Equals(x.FullPath, p, StringComparison.OrdinalIgnoreCase))) continue;
            var f = new FileInfo(p); _items.Add(new RenameItem { FullPath = p, OldName = f.Name, SizeText = FormatSize(f.Length), Thumbnail = Thumb(p) }); n++;
        }
        // New items make any earlier generation stale, but Compute still fills NewName for every
        // item so the preview is ready once Generate runs.
        _generated = false; Compute(); Refresh();
        if (n > 0) LastSelection.SetImages(_items.Select(x => x.FullPath));
        StatusText.Text = n > 0 ? $"已添加 {n} 张图片 · 共 {_items.Count} 张" : "没有新增图片";
    }

    /// <summary>
    /// For example, 500 gives "500 Bytes", 2048 gives "2.0 KB", and 3145728 gives "3.00 MB".
    /// </summary>
    private static string FormatSize(long n) => n < 1024 ? n + " Bytes" : n < 1048576 ? $"{n / 1024d:F1} KB" : $"{n / 1048576d:F2} MB";
    private static BitmapImage? Thumb(string path)
    {
        // OnLoad makes EndInit read the whole stream, so disposing the stream at the end of the
        // using does not break the image or keep the file locked. DecodePixelWidth 240 decodes a
        // small thumbnail. If decoding fails, the thumbnail is null but the item is still added.
        try { using var s = File.OpenRead(path); var i = new BitmapImage(); i.BeginInit(); i.StreamSource = s; i.DecodePixelWidth = 240; i.CacheOption = BitmapCacheOption.OnLoad; i.EndInit(); i.Freeze(); return i; }
        catch { return null; }
    }

    /// <summary>
    /// Each row's remove button carries its RenameItem in Tag.
    /// </summary>
    private void OnRemoveOne(object sender, RoutedEventArgs e) { if ((sender as FrameworkElement)?.Tag is RenameItem i) _items.Remove(i); _generated = false; Refresh(); }

    private void OnAddTab(object sender, RoutedEventArgs e) { _add = true; UpdateMode(); }
    private void OnRemoveTab(object sender, RoutedEventArgs e) { _add = false; UpdateMode(); }
    private void UpdateMode()
    {
        AddPanel.Visibility = _add ? Visibility.Visible : Visibility.Collapsed; RemovePanel.Visibility = _add ? Visibility.Collapsed : Visibility.Visible;
        var accent = (Brush)FindResource("AccentBrush"); var lineAccent = (Brush)FindResource("AccentLineBrush"); var primary = (Brush)FindResource("TextPrimaryBrush");
        AddTab.Foreground = _add ? accent : primary; RemoveTab.Foreground = _add ? primary : accent;
        AddTab.BorderBrush = _add ? lineAccent : Brushes.Transparent; RemoveTab.BorderBrush = _add ? Brushes.Transparent : lineAccent;
        // The mode decides which rule Compute applies, so names are recomputed after every tab
        // switch.
        OperationUi(); Compute();
    }

    /// <summary>
    /// This falls back to "remove-start" when nothing is selected or the selected item has no Tag.
    /// </summary>
    private string Op => (OperationBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "remove-start";
    private void OnOperationChanged(object sender, SelectionChangedEventArgs e) { if (!_initialized) return; OperationUi(); Compute(); }
    private void OperationUi()
    {
        // replace-text uses the find box and no number. replace-start and replace-end use the
        // number plus a replacement. The other operations use only the number.
        var replace = Op is "replace-text" or "replace-start" or "replace-end";
        NumberPanel.Visibility = Op == "replace-text" ? Visibility.Collapsed : Visibility.Visible;
        FindPanel.Visibility = Op == "replace-text" ? Visibility.Visible : Visibility.Collapsed;
        ReplacePanel.Visibility = replace ? Visibility.Visible : Visibility.Collapsed;
        ReplaceLabel.Text = Op switch { "replace-start" => "前N位替换为", "replace-end" => "后N位替换为", _ => "替换为" };
        UpdateRulePreview();
    }
    private void OnRuleChanged(object sender, RoutedEventArgs e) { if (!_initialized) return; UpdateRulePreview(); Compute(); }
    private void UpdateRulePreview()
    {
        if (_add) { RulePreview.Text = PrefixBox.Text + "原图片名" + SuffixBox.Text; return; }
        // Blank boxes show placeholder wording, so the preview reads as a template until values
        // are entered.
        var n = string.IsNullOrWhiteSpace(NumberBox.Text) ? "N" : NumberBox.Text;
        var find = string.IsNullOrWhiteSpace(FindBox.Text) ? "指定文本" : FindBox.Text;
        var rep = string.IsNullOrWhiteSpace(ReplaceBox.Text) ? "新内容" : ReplaceBox.Text;
        RulePreview.Text = Op switch { "remove-start" => $"原图片名 → 删除前{n}位", "remove-end" => $"原图片名 → 删除后{n}位", "keep-start" => $"原图片名 → 仅保留前{n}位", "keep-end" => $"原图片名 → 仅保留后{n}位", "replace-text" => $"原图片名中 {find} → 替换为 {rep}", "replace-start" => $"原图片名前{n}位 → 替换为 {rep}", _ => $"原图片名后{n}位 → 替换为 {rep}" };
    }
    private void Compute()
    {
        // A missing or non-numeric count becomes 0, and a negative one is clamped to 0, so both
        // "abc" and "-3" give 0.
        var numberOk = int.TryParse(NumberBox.Text, out var n); var numberParam = numberOk ? Math.Max(0, n) : 0;
        foreach (var item in _items)
        {
            var stem = Path.GetFileNameWithoutExtension(item.OldName); var ext = Path.GetExtension(item.OldName);
            var next = _add ? RustApi.ApplyNameRule(stem, "add", 0, PrefixBox.Text, SuffixBox.Text, "", "")
                            : RustApi.ApplyNameRule(stem, Op, numberParam, "", "", FindBox.Text, ReplaceBox.Text);
            // A null rule result keeps the stem unchanged, and an empty one gets the placeholder
            // name. The original extension is always reattached, so with "photo.jpg" the rule sees
            // only "photo" and ".jpg" is added back.
            if (next == null) next = stem;
            item.NewName = (next.Length == 0 ? "未命名" : next) + ext;
            item.Status = RustApi.HasInvalidFileNameChar(item.NewName) ? "包含非法字符" : "";
        }
        // This runs after every name is built and overrides any invalid-character status. The
        // comparison ignores case, so "A.png" and "a.png" are both marked as conflicts.
        foreach (var g in _items.GroupBy(x => x.NewName, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1)) foreach (var item in g) item.Status = "重名冲突";
        Refresh();
    }
    private void OnGenerate(object sender, RoutedEventArgs e)
    {
        if (_items.Count == 0) { StatusText.Text = "请先上传至少一张图片"; return; }
        // replace-start and replace-end need a positive number and a non-empty replacement, and
        // replace-text needs find text. The other operations pass with a blank number, which
        // Compute treats as 0.
        if (!_add) { var ok = int.TryParse(NumberBox.Text, out var n); if ((Op is "replace-start" or "replace-end") && (!ok || n <= 0 || string.IsNullOrEmpty(ReplaceBox.Text)) || Op == "replace-text" && string.IsNullOrEmpty(FindBox.Text)) { StatusText.Text = "请补全有效的操作参数"; return; } }
        Compute(); _generated = true; Refresh(); StatusText.Text = "重命名规则应用完成";
    }
    private void Refresh()
    {
        EmptyFilesText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var show = _generated && _items.Count > 0;
        EmptyPreviewText.Visibility = show ? Visibility.Collapsed : Visibility.Visible; PreviewScroll.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        FileList.Items.Refresh(); PreviewList.Items.Refresh();
    }
    /// <summary>
    /// Every Status must be empty. After a copy, each item holds "已复制", so another rename or copy
    /// needs Generate to run Compute again first.
    /// </summary>
    private bool Ready() => _generated && _items.Count > 0 && !_items.Any(x => !string.IsNullOrEmpty(x.Status));

    private void OnRenameInPlace(object sender, RoutedEventArgs e)
    {
        if (!Ready()) { StatusText.Text = "请先生成名称，并处理重名或非法文件名"; return; }
        if (MessageBox.Show($"确定将 {_items.Count} 张图片原地重命名吗？", "确认重命名", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var done = 0;
        foreach (var item in _items)
        {
            // The target stays in the file's own directory. When it matches the source ignoring
            // case, the move is skipped but the item still counts as done. FullPath and OldName
            // are updated so later operations start from the new name. A failure stores its
            // message in Status and the loop goes on.
            try { var target = Path.Combine(Path.GetDirectoryName(item.FullPath)!, item.NewName); if (!string.Equals(item.FullPath, target, StringComparison.OrdinalIgnoreCase)) File.Move(item.FullPath, target); item.FullPath = target; item.OldName = item.NewName; item.Status = "完成"; done++; }
            catch (Exception ex) { item.Status = ex.Message; }
        }
        // Clearing _generated makes the next rename require a fresh Generate based on the new
        // names.
        _generated = false; Refresh(); StatusText.Text = $"原地重命名完成 · {done} 张";
    }
    private void OnCopyTo(object sender, RoutedEventArgs e)
    {
        if (!Ready()) { StatusText.Text = "请先生成名称，并处理重名或非法文件名"; return; }
        using var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "选择复制到的目标文件夹", UseDescriptionForTitle = true };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        var done = 0;
        foreach (var item in _items)
        {
            // Overwrite is true, so a file of the same name in the target folder is replaced.
            try { File.Copy(item.FullPath, Path.Combine(dialog.SelectedPath, item.NewName), true); item.Status = "已复制"; done++; }
            catch (Exception ex) { item.Status = ex.Message; }
        }
        Refresh(); StatusText.Text = $"已复制到目标文件夹 · {done} 张";
    }

    /// <summary>
    /// Any file drop is accepted as a copy, and filtering happens later in Add.
    /// </summary>
    private void OnDragOver(object sender, DragEventArgs e) { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; }
    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        // Dropped folders contribute only their top-level files with valid extensions, and dropped
        // files are filtered by Valid inside Add.
        Add(paths.SelectMany(p => File.Exists(p) ? new[] { p } : Directory.Exists(p) ? Directory.GetFiles(p).Where(Valid) : Array.Empty<string>()).ToArray());
    }
}

/// <summary>
/// A plain row object with no change notification, which is why the control refreshes its lists by
/// hand.
/// </summary>
internal sealed class RenameItem
{
    public string FullPath { get; set; } = ""; public string OldName { get; set; } = ""; public string NewName { get; set; } = ""; public BitmapImage? Thumbnail { get; set; } public string Status { get; set; } = ""; public string SizeText { get; set; } = "";
}

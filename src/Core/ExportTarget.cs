using System.IO;

namespace JallaVo.Core;

/// <summary>
/// 导出目标：单个结果走保存对话框（默认打开源文件所在文件夹），批量结果存到一个文件夹或各自的源文件夹；
/// 文件名规则（换扩展名、重名加序号）不依赖 WPF，可以直接测试。
/// </summary>
internal static class ExportTarget
{
    /// <summary>
    /// Environment variable naming a fixed export folder. Pages without a source file (image
    /// generation) save straight into it when it exists.
    /// </summary>
    private const string ExportDirVariable = "JALLAVO_EXPORT_DIR";

    /// <summary>Compound extension kept whole, so "a.9.png" becomes "a (1).9.png", never "a.9 (1).png".</summary>
    private const string NinePatchExt = ".9.png";

    private static string? _lastDir;

    /// <summary>
    /// 没有源文件时保存对话框的起始文件夹：上次保存到的文件夹（仍存在时），否则桌面。
    /// </summary>
    public static string SaveDirectory
    {
        get
        {
            string? d = _lastDir;
            return !string.IsNullOrEmpty(d) && Directory.Exists(d)
                ? d
                : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }
    }

    /// <summary>
    /// 固定的导出文件夹（环境变量 JALLAVO_EXPORT_DIR），不存在或未设置时返回 null，
    /// 此时调用方改用保存对话框。
    /// </summary>
    public static string? ResolveExportDirectory()
    {
        string? d = Environment.GetEnvironmentVariable(ExportDirVariable);
        return !string.IsNullOrWhiteSpace(d) && Directory.Exists(d) ? Path.GetFullPath(d) : null;
    }

    /// <summary>
    /// 单个结果：保存对话框，打开在源文件所在文件夹（无源时为 <see cref="SaveDirectory"/>），
    /// 建议名为 <see cref="BuildFileName"/>，且不与该文件夹里已有文件重名。取消返回 null。
    /// </summary>
    public static string? SinglePath(string? srcPath, string name, string ext, string title, string filter)
    {
        ext = Dotted(ext);
        string fileName = BuildFileName(name, ext);
        string dir = SourceDirectory(srcPath) ?? SaveDirectory;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = title,
            Filter = filter,
            DefaultExt = ext,
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = dir,
            // The suggestion never names an existing file, so accepting it cannot replace the source.
            FileName = dir.Length > 0 ? Path.GetFileName(UniqueFilePath(dir, fileName)) : fileName,
        };
        if (dlg.ShowDialog() != true) return null;
        _lastDir = Path.GetDirectoryName(dlg.FileName);
        return dlg.FileName;
    }

    /// <summary>
    /// 批量结果：返回与 <paramref name="srcPaths"/> 等长、同序的目标文件夹数组。源文件都在同一文件夹时
    /// 选一个文件夹统一保存；来自多个文件夹时先问：各自存回源文件夹，还是统一存到一个文件夹。取消返回 null。
    /// </summary>
    public static string[]? BatchDirectories(IReadOnlyList<string> srcPaths, string title)
    {
        var dirs = srcPaths.Select(SourceDirectory).ToArray();
        var plan = dirs.All(d => d != null) && dirs.Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1
            ? BatchExportPlan.Ask
            : BatchExportPlan.Unified;
        if (plan == BatchExportPlan.Ask)
        {
            var answer = System.Windows.MessageBox.Show(
                "这些文件来自不同的文件夹。\n是：各自保存到源文件所在的文件夹\n否：统一保存到一个文件夹",
                title, System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);
            if (answer == System.Windows.MessageBoxResult.Cancel) return null;
            plan = answer == System.Windows.MessageBoxResult.Yes ? BatchExportPlan.PerSource : BatchExportPlan.Unified;
        }
        if (plan == BatchExportPlan.PerSource) return dirs!;

        string start = dirs.FirstOrDefault(d => d != null) ?? SaveDirectory;
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = title,
            UseDescriptionForTitle = true,
            InitialDirectory = start,
        };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return null;
        _lastDir = dlg.SelectedPath;
        return Enumerable.Repeat(dlg.SelectedPath, srcPaths.Count).ToArray();
    }

    /// <summary>
    /// 输出文件名：去掉名字自带的扩展名再接上 <paramref name="ext"/>（带不带点都可以）。
    /// 自带扩展名指：名字以 ext 结尾时就是 ext（".9.png" 整体算一个），否则是最后一个点后
    /// 1~5 个字母数字（至少一个字母）；"photo.jpg"+".png" → "photo.png"，
    /// "icon.9.png"+".9.png" → "icon.9.png"，"v1.2"+".png" → "v1.2.png"。空名用「未命名」。
    /// </summary>
    public static string BuildFileName(string name, string ext)
    {
        ext = Dotted(ext);
        string stem = (name ?? "").Trim();
        if (ext.Length > 0 && stem.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
        {
            stem = stem[..^ext.Length];
        }
        else
        {
            int dot = stem.LastIndexOf('.');
            string own = dot > 0 ? stem[(dot + 1)..] : "";
            if (own.Length is >= 1 and <= 5 && own.All(char.IsAsciiLetterOrDigit) && own.Any(char.IsAsciiLetter))
            {
                stem = stem[..dot];
            }
        }
        stem = stem.TrimEnd('.', ' ');
        return (stem.Length == 0 ? "未命名" : stem) + ext;
    }

    /// <summary>
    /// <paramref name="dir"/> 下不覆盖已有文件的路径：重名时在扩展名前加 " (1)"、" (2)"…
    /// </summary>
    public static string UniqueFilePath(string dir, string fileName)
    {
        string path = Path.Combine(dir, fileName);
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        string ext = fileName.EndsWith(NinePatchExt, StringComparison.OrdinalIgnoreCase)
            ? fileName[^NinePatchExt.Length..]
            : Path.GetExtension(fileName);
        string stem = fileName[..^ext.Length];
        for (int i = 1; ; i++)
        {
            path = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
        }
    }

    /// <summary>Callers pass "png" as well as ".png"; both mean ".png".</summary>
    private static string Dotted(string ext) => ext.Length > 0 && ext[0] != '.' ? "." + ext : ext;

    /// <summary>源文件所在文件夹；无源或文件夹已不存在时为 null。</summary>
    private static string? SourceDirectory(string? srcPath)
    {
        if (string.IsNullOrWhiteSpace(srcPath)) return null;
        string? d = Path.GetDirectoryName(srcPath);
        return !string.IsNullOrEmpty(d) && Directory.Exists(d) ? d : null;
    }
}

/*
 * Exposes one RecolorMapping to bindings as hex strings, a tolerance and a shade flag, and writes
 * each accepted edit straight into the model before calling the owner's _changed callback. Hex
 * input that does not parse leaves the model unchanged but still raises the property, so the bound
 * text reverts to the model's value. While FollowMain is set and MainHex is supplied, TargetHex
 * shows the main colour, and typing a target clears FollowMain.
 */
using System;
using System.ComponentModel;
using JallaVo.Core;

namespace JallaVo.Tools;

public class MappingRowVm : INotifyPropertyChanged
{
    private readonly Action _changed;   // schedule a recolor
    private readonly Action _activate;  // make this row current
    public RecolorMapping Model { get; }

    public MappingRowVm(RecolorMapping model, Action changed, Action activate)
    {
        Model = model; _changed = changed; _activate = activate;
    }

    private bool _isActive;
    public bool IsActive { get => _isActive; set { if (_isActive != value) { _isActive = value; Raise(nameof(IsActive)); } } }

    public string SourceHex
    {
        get => $"#{Model.SrcR:x2}{Model.SrcG:x2}{Model.SrcB:x2}";
        set { var c = NumIcon.ParseColor(value); if (c is { } cc) { Model.SrcR = cc.Red; Model.SrcG = cc.Green; Model.SrcB = cc.Blue; Raise(nameof(SourceHex)); _changed(); } else Raise(nameof(SourceHex)); }
    }
    public string TargetHex
    {
        get => Model.FollowMain && MainHex != null ? MainHex() : $"#{Model.TgtR:x2}{Model.TgtG:x2}{Model.TgtB:x2}";
        set { var c = NumIcon.ParseColor(value); if (c is { } cc) { Model.TgtR = cc.Red; Model.TgtG = cc.Green; Model.TgtB = cc.Blue; Model.FollowMain = false; Raise(nameof(TargetHex)); _changed(); } else Raise(nameof(TargetHex)); }
    }
    public Func<string>? MainHex { get; set; }
    /// <summary>
    /// Raising TargetHex makes bindings read MainHex again while the row follows the main colour.
    /// </summary>
    public void RefreshTarget() => Raise(nameof(TargetHex));

    public double Tolerance
    {
        get => Model.Tolerance;
        // Values are clamped to the range 0 to 100, so 150 is stored as 100.
        set { Model.Tolerance = Math.Clamp(value, 0, 100); Raise(nameof(Tolerance)); Raise(nameof(ToleranceText)); _changed(); }
    }
    /// <summary>
    /// The value is rounded for display, so 29.6 shows as "30".
    /// </summary>
    public string ToleranceText => ((int)Math.Round(Model.Tolerance)).ToString();

    public bool Shade
    {
        get => Model.Shade;
        set { Model.Shade = value; Raise(nameof(Shade)); _changed(); }
    }

    // True while the row still follows the main target with the seeded source colour,
    // the default tolerance and no shading.
    public bool IsUntouchedDefault =>
        Model.FollowMain && Math.Abs(Model.Tolerance - 30) < 0.001 && !Model.Shade &&
        Model.SrcR == 0x16 && Model.SrcG == 0x5D && Model.SrcB == 0xFF;

    // Sampled source colour: write fields directly (no per-field recolor), then one recolor.
    public void SetSource(byte r, byte g, byte b)
    {
        Model.SrcR = r; Model.SrcG = g; Model.SrcB = b;
        // The row is activated before the single recolor request, so the recolor runs with this
        // row current.
        Raise(nameof(SourceHex)); _activate(); _changed();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

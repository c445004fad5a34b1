/*
 * Enumerations for image output formats and for how a batch export is planned.
 */
namespace JallaVo.Core;

public enum TargetFormat
{
    Jpg,
    Png,
    Webp,
    Svg
}

internal enum BatchExportPlan
{
    Ask,
    Unified,
    PerSource
}

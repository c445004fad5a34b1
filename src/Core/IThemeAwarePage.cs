/*
 * Contract for pages that restyle themselves when told whether the system theme is dark.
 */
namespace JallaVo.Core;

public interface IThemeAwarePage
{
    void ApplySystemTheme(bool isDark);
}

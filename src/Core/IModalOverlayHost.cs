/*
 * Contract for a host that shows and hides a modal overlay and may supply an anchor rectangle.
 */
using System.Windows;

namespace JallaVo.Core;

public interface IModalOverlayHost
{
    void ShowModalOverlay();
    void HideModalOverlay();
    Rect? ModalAnchorRect { get; }
}

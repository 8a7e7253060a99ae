/*
 * Choices for which screen a dialog is centred on.
 */
namespace LanriLor.Constants;

public enum DialogPlacement
{
    CenterOnMouseScreen,
    CenterOnScreenOfPoint,
    CenterOnPrimaryScreen
}

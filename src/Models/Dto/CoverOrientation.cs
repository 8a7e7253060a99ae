/*
 * Cover orientation values: transverse panel, longitudinal panel or bulkhead.
 */
namespace LanriLor.Models.Dto;

public enum CoverOrientation
{
    PANEL_TRANSVERSE,
    PANEL_LONGITUDINAL,
    BULKHEAD
}

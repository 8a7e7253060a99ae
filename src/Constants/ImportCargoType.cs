namespace LanriLor.Constants;

/// <summary>
/// Enums für Cargotypen beim Import
/// </summary>
public enum ImportCargoType
{
    /// <summary>
    /// Value 0, so an unset or default field reads as Standard.
    /// </summary>
    Standard,
    Pipe,
    TowerSection
}

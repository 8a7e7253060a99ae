/*
 * Fields a standard cargo import can carry: identity and size, COG, ports, options, position,
 * rotation and optional tower values. The values run from 0 upward in the order listed.
 */
namespace LanriLor.Models.Cargo;

public enum StandardCargoImportField
{
    Items,
    BlockPath,
    Quantity,
    Length,
    Width,
    Height,
    Weight,
    CogX,
    CogY,
    CogZ,
    PortOfLoading,
    PortOfDestination,
    Reference,
    Stackable,
    DeckOption,
    Notes,
    LPosition,
    TPosition,
    VPosition,
    Rotation,
    TowerOdSmall,
    TowerOdLarge,
    TowerAddToLengthEachSide,
    TowerFrameHeight,
    TowerFrameWidth
}

/*
 * Enums for cargo kind, colouring key and text mode, each with fixed numbers.
 */
namespace LanriLor.Constants;

public enum CargoType
{
    Standard = 0,
    Pipe = 1,
    TowerSection = 2
}

public enum ColorBy
{
    Undefined = 0,
    Pol = 1,
    Pod = 2,
    Reference = 3
}

public enum CargoTextMode
{
    ItemsOnly = 0
}

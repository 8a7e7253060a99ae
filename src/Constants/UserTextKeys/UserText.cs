/*
 * Keys for user text stored on Rhino objects, grouped into one struct per subject: cargo, clipping
 * planes, covers, lashing, layouts and the vessel. The stored strings, not the member names, are
 * what end up in documents, so changing a string detaches data that was saved under the old key.
 */
namespace LanriLor.Constants.UserTextKeys;

public struct Cargo
{
    public const string Type = "CargoType";
    public const string Volume = "Volume";
    public const string Items = "Items";
    /// <summary>
    /// The stored key is spelled "Qtty", not "Quantity".
    /// </summary>
    public const string Quantity = "Qtty";
    public const string Length = "Length";
    public const string Width = "Width";
    public const string Height = "Height";
    public const string Weight = "Weight";
    public const string PortOfLoading = "POL";
    public const string PortOfDestination = "POD";
    public const string Notes = "Notes";
    public const string Reference = "Ref";
    public const string Stackable = "Stackable";
    public const string Deckoption = "Deckoption";
    public const string Area = "Area";
    public const string Cog = "Cog";

    // Optional parameters for tower wrapper sections
    public const string TowerOdSmall = "OdSmall";
    public const string TowerOdLarge = "OdLarge";
    public const string TowerAddToLengthEachSide = "AddToLengthEachSide";
    public const string TowerFrameHeight = "FrameHeight";
    public const string TowerFrameWidth = "FrameWidth";
}

public struct ClippingPlane
{
    /// <summary>
    /// ClippingPlaneMaker writes this key with the plane name as its value, and searches by it
    /// before adding a new plane.
    /// </summary>
    public const string CpCrossSession = "CpCrossSession";
}

public struct Cover
{
    /// <summary>
    /// Cover type is stored under the key text "Capacity".
    /// </summary>
    public const string TypeCoverKey = "Capacity";
    public const string Id = "Id";
    public const string Name = "Name";
}

public struct Lashing
{
    /// <summary>
    /// Lashing keys are lower case and contain spaces, and they are matched exactly as written; the
    /// transverse one reads "direction transversal".
    /// </summary>
    public const string LashType = "lashtype";
    public const string StrengthInKn = "strength in kN";
    public const string DirectionLongitudinal = "direction longitudinal";
    public const string DirectionTransverse = "direction transversal";
    public const string Alpha = "alpha";
    public const string Beta = "beta";
    public const string Distance = "distance";
}

public struct Layout
{
    public const string LayoutLashingId = "LayoutLashingId";
}

public struct Vessel
{
    public const string ShipType = "Ship_Type";
    public const string ShipLpp = "Ship_Lpp";
    public const string ShipBeam = "Ship_Beam";
    public const string ShipSpeed = "Ship_Speed";
    public const string ShipDeckHeights = "Ship_DeckHeights";
    public const string ShipMinCoordinate = "Ship_MinPoint";
    public const string ShipMaxCoordinate = "Ship_MaxPoint";
    public const string Loco3Port = "Loco3_Port";
    public const string Loco3TankStates = "Loco3_Tankstates";
    /// <summary>
    /// The stability keys are stored in lower case: "gm", "list", "trim".
    /// </summary>
    public const string Gm = "gm";
    public const string List = "list";
    public const string Trim = "trim";
}

/*
 * Key strings naming values that lashing workflow steps share: the chosen numbers, options and
 * per-side quantities, and the min-Z snapshot by instance id.
 */
namespace LanriLor.Workflows.Lashing;

public static class CargoLashingContextKeys
{
    public const string SelectedLashingNumber = "SelectedLashingNumber";
    public const string SelectedHebOption = "SelectedHebOption";
    public const string SelectedHebQuantityPerSide = "SelectedHebQuantityPerSide";
    public const string MinZSnapshotByInstanceIdDictionary = "MinZSnapshotByInstanceIdDictionary";
    public const string MinZSnapshotInstanceIds = "MinZSnapshotInstanceIds";
    public const string SelectedStopperOption = "SelectedStopperOption";
    public const string SelectedStopperQuantityPerSide = "SelectedStopperQuantityPerSide";
    /// <summary>
    /// These member names differ from their stored strings. Sliding uses "SelectedChainQuantityX"
    /// and tipping uses "SelectedChainQuantityI", so it is the strings that must stay stable.
    /// </summary>
    public const string SelectedSlidingChainQuantity = "SelectedChainQuantityX";
    public const string SelectedTippingChainQuantity = "SelectedChainQuantityI";
}

/*
 * Extends Mass with reference, stacking and deck values and the ports of loading and destination,
 * each stored through SetProperty; SpecialCargoGroup listens for these property names and
 * re-raises them for its first cargo.
 */
using LanriLor.Models.Journey;

namespace LanriLor.Models.Cargo;

public class SpecialCargo : Mass
{
    private string _reference;
    public string Reference
    {
        get => _reference;
        set => SetProperty(ref _reference, value);
    }

    private string _stackable;
    public string Stackable
    {
        get => _stackable;
        set => SetProperty(ref _stackable, value);
    }

    private string _deckOption;
    public string DeckOption
    {
        get => _deckOption;
        set => SetProperty(ref _deckOption, value);
    }

    private Port _portOfLoading;
    public Port PortOfLoading
    {
        get => _portOfLoading;
        set => SetProperty(ref _portOfLoading, value);
    }

    private Port _portOfDestination;
    public Port PortOfDestination
    {
        get => _portOfDestination;
        set => SetProperty(ref _portOfDestination, value);
    }
}

/*
 * Adds fluent setters for the special cargo fields to MassBuilder; each writes straight to the
 * SpecialCargo held in _mass and returns the same builder so calls can be chained.
 */
using LanriLor.Models.Journey;

namespace LanriLor.Models.Cargo;

public class SpecialCargoBuilder : MassBuilder<SpecialCargoBuilder, SpecialCargo>
{
    public SpecialCargoBuilder WithReference(string reference)
    {
        _mass.Reference = reference;
        return this;
    }

    public SpecialCargoBuilder WithStackable(string stackable)
    {
        _mass.Stackable = stackable;
        return this;
    }

    public SpecialCargoBuilder WithDeckOption(string deckOption)
    {
        _mass.DeckOption = deckOption;
        return this;
    }

    public SpecialCargoBuilder WithPol(Port pol)
    {
        _mass.PortOfLoading = pol;
        return this;
    }

    public SpecialCargoBuilder WithPod(Port pod)
    {
        _mass.PortOfDestination = pod;
        return this;
    }
}

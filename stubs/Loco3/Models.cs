// Stand-in for the local stability service (Loco3): the JSON shapes it reads and writes (camelCase on the wire).
namespace Loco3;

internal class Tank
{
    public string Identifier { get; set; }
    public double Volume { get; set; }
    public double Density { get; set; }
    public bool FixFsm { get; set; }
}

internal class Cover
{
    public string Id { get; set; }
    public double Lcg { get; set; }
    public double Tcg { get; set; }
    public double Vcg { get; set; }
    public string Orientation { get; set; } // PANEL_TRANSVERSE, PANEL_LONGITUDINAL or BULKHEAD
}

internal class Cargo
{
    public string Name { get; set; }
    public double Mass { get; set; }
    public double Lcg { get; set; }
    public double Tcg { get; set; }
    public double Vcg { get; set; }
    public double Length { get; set; }
    public double Breadth { get; set; }
    public double Height { get; set; }
    public double CogL { get; set; }
    public double CogB { get; set; }
    public double CogH { get; set; }
}

internal class StowagePlan
{
    public string ShipImo { get; set; }
    public List<Cover> Covers { get; set; }
    public List<Cargo> Cargos { get; set; }
    public List<Tank> Tanks { get; set; }
}

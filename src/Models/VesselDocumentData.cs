/*
 * Immutable value carrying a vessel's name, Lpp, beam, speed and Gm. The constructor turns a null
 * name into an empty string. default(VesselDocumentData) skips the constructor, so its Name is
 * null.
 */
namespace LanriLor.Models
{
    public readonly struct VesselDocumentData
    {
        public VesselDocumentData(string name, double lpp, double beam, double speed, double gm)
        {
            Name = name ?? string.Empty;
            Lpp = lpp;
            Beam = beam;
            Speed = speed;
            Gm = gm;
        }

        public string Name { get; }
        public double Lpp { get; }
        public double Beam { get; }
        public double Speed { get; }
        public double Gm { get; }
    }
}

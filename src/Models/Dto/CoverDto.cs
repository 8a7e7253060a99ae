/*
 * Carries one cover's identifier, position and orientation for a stability request, with positions
 * taken in millimetres and stored in metres.
 */
using LanriLor.Utilities;

namespace LanriLor.Models.Dto
{
    public class CoverDto
    {
        public string Id { get; set; }

        public double Lcg { get; set; }

        public double Tcg { get; set; }

        public double Vcg { get; set; }

        public CoverOrientation Orientation { get; set; }

        public CoverDto(string id, double lcg, double tcg, double vcg, CoverOrientation orientation)
        {
            Id = id;
            Lcg = MathUtils.MillimetersToMeters(lcg);
            Tcg = MathUtils.MillimetersToMeters(tcg);
            Vcg = MathUtils.MillimetersToMeters(vcg);
            Orientation = orientation;
        }

        /// <summary>
        /// Gives the values comma-separated in stored order, with positions already in metres.
        /// </summary>
        public override string ToString()
        {
            return $"{Id}, {Lcg}, {Tcg}, {Vcg}, {Orientation}";
        }
    }
}

/*
 * Carries one cargo's name, mass, position, size and centre-of-gravity offsets for a stability
 * request. The constructor takes every length in millimetres and stores it converted to metres
 * with MathUtils.MillimetersToMeters.
 */
using LanriLor.Utilities;

namespace LanriLor.Models.Dto
{
    public class CargoDto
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

        /// <summary>
        /// Only the constructor converts units; Name and Mass are stored as given, and values
        /// assigned later through the public setters are not converted.
        /// </summary>
        public CargoDto(string name, double mass, double lcg, double tcg, double vcg, double length, double breadth, double height, double cogL, double cogB, double cogH)
        {
            Name = name;
            Mass = mass;
            Lcg = MathUtils.MillimetersToMeters(lcg);
            Tcg = MathUtils.MillimetersToMeters(tcg);
            Vcg = MathUtils.MillimetersToMeters(vcg);
            Length = MathUtils.MillimetersToMeters(length);
            Breadth = MathUtils.MillimetersToMeters(breadth);
            Height = MathUtils.MillimetersToMeters(height);
            CogL = MathUtils.MillimetersToMeters(cogL);
            CogB = MathUtils.MillimetersToMeters(cogB);
            CogH = MathUtils.MillimetersToMeters(cogH);
        }
    }
}

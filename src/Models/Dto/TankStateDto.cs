/*
 * Carries one tank's identifier, volume, density and FixFsm flag for a stability request.
 */
namespace LanriLor.Models.Dto
{
    public class TankStateDto
    {
        public string Identifier { get; set; }

        public double Volume { get; set; }

        public double Density { get; set; }

        public bool FixFsm { get; set; }

        public TankStateDto(string identifier, double volume, double density, bool fixFsm)
        {
            Identifier = identifier;
            Volume = volume;
            Density = density;
            FixFsm = fixFsm;
        }

        /// <summary>
        /// Leaves every property at its default, so values can be filled in through the setters
        /// after creation.
        /// </summary>
        public TankStateDto()
        {

        }
    }
}

/*
 * Bundles the ship identifier, covers, cargos and tank states that form one stability request.
 */
using System.Collections.Generic;

namespace LanriLor.Models.Dto
{
    public class StabilityRequestDto
    {
        public string ShipImo { get; set; }
        public List<CoverDto> Covers { get; set; }
        public List<CargoDto> Cargos { get; set; }
        public List<TankStateDto> Tanks { get; set; }

        /// <summary>
        /// The vesselType argument is stored as ShipImo, and the three lists are kept by reference
        /// rather than copied.
        /// </summary>
        public StabilityRequestDto(string vesselType, List<CoverDto> covers, List<CargoDto> cargos, List<TankStateDto> tanks)
        {
            ShipImo = vesselType;
            Covers = covers;
            Cargos = cargos;
            Tanks = tanks;
        }
    }
}

/*
 * Sums the cargo bound for or from one port: a cargo count plus running totals of weight, volume
 * and area. It also tracks the heaviest single weight. The count and each total are fed by
 * separate calls, so a caller has to call every Add method it wants reflected for each cargo.
 */
using System.IO;

namespace LanriLor.Models.Journey
{
    public class PortSummary
    {
        public PortSummary(string portName)
        {
            Port = new Port(portName);
        }
        public Port Port { get; }
        public int CargoNum { get; private set; }
        public double TotalWeight { get; private set; } = 0;
        public double TotalVolume { get; private set; } = 0;
        public double TotalArea { get; private set; } = 0;
        public double MostHeavyWeight { get; private set; } = 0;

        /// <summary>
        /// Counts independently of the weight, volume and area totals; adding a weight does not
        /// count a cargo.
        /// </summary>
        public void AddCargoNum()
        {
            CargoNum++;
        }

        public void AddWeight(double w)
        {
            // Zero and negative weights throw InvalidDataException before any total changes. For
            // example, weights 5, 12 and 3 give TotalWeight 20 and MostHeavyWeight 12.
            if (w <= 0) { throw new InvalidDataException("weigh must be positive"); }
            TotalWeight += w;
            if (w > MostHeavyWeight) MostHeavyWeight = w;
        }

        public void AddVolume(double v)
        {
            // As with weight, a non-positive volume throws and leaves TotalVolume unchanged.
            if (v <= 0) { throw new InvalidDataException("cbm must be positive"); }
            TotalVolume += v;
        }

        public void AddArea(double v)
        {
            if (v <= 0) { throw new InvalidDataException("square meter must be positive"); }
            TotalArea += v;
        }
    }
}

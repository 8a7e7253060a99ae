/*
 * Carries one lashing's data read from an object in the document: its object id, type, row number,
 * maximum load, directions, two angles and a distance. All values are set once in the constructor
 * and are read-only after that.
 */
using System;

namespace LanriLor.Models.Lashing
{
    /// <summary>
    /// Directions are kept as the given strings rather than mapped to the lashing direction enums,
    /// and no argument is checked.
    /// </summary>
    public sealed class SyncedLashingData
    {
        /// <summary>
        /// Construct the SyncedLashingData
        /// </summary>
        /// <param name="transverseDirection">
        /// port, starboard
        /// </param>
        /// <param name="longitudinalDirection">
        /// forward, aft
        /// </param>
        public SyncedLashingData(Guid objectId, string lashType, int rowNumber, double maxLoadCapacity, string transverseDirection, string longitudinalDirection, double alpha, double beta, double distance)
        {
            ObjectId = objectId;
            LashType = lashType;
            RowNumber = rowNumber;
            MaxLoadCapacity = maxLoadCapacity;
            TransverseDirection = transverseDirection;
            LongitudinalDirection = longitudinalDirection;
            Alpha = alpha;
            Beta = beta;
            Distance = distance;
        }

        /// <summary>
        /// Identifies the document object that this lashing data was read from.
        /// </summary>
        public Guid ObjectId { get; }
        public string LashType { get; }
        public int RowNumber { get; }
        public double MaxLoadCapacity { get; }
        public string TransverseDirection { get; }
        public string LongitudinalDirection { get; }
        /// <summary>
        /// Alpha, Beta and Distance are stored as given, with no unit conversion or range check.
        /// </summary>
        public double Alpha { get; }
        public double Beta { get; }
        public double Distance { get; }
    }
}

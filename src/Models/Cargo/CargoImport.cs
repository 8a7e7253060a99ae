/*
 * Holds the data behind creating or updating one cargo, plus the row counts reported at the end of
 * an import. CargoCreateUpdateDto collects user-entered fields as plain strings and nullable
 * numbers. TryValidate must pass before those values can be relied on.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using LanriLor.Constants;

namespace LanriLor.Models.Cargo
{
    /// <summary>
    /// Row counts of one cargo import, shown when the import dialog closes.
    /// </summary>
    public sealed class CargoImportSummary
    {
        public int ImportedRows { get; set; }
        public int InsertedCount { get; set; }
        public int FailedCount { get; set; }
    }

    /// <summary>
    /// Nullable numbers tell "not entered" apart from an entered value; TryValidate treats null and
    /// non-positive values alike.
    /// </summary>
    public sealed class CargoCreateUpdateDto
    {
        public CargoType CargoType { get; set; }
        // Core Fields
        public string Items { get; set; }
        public string BlockSourcePath { get; set; }
        public double? Weight { get; set; }
        public double? Length { get; set; }
        public double? Width { get; set; }
        public double? Height { get; set; }
        public Point3d? LocalCog { get; set; }

        // Port & Ref
        public string PortOfLoading { get; set; }
        public string PortOfDestination { get; set; }
        public string Reference { get; set; }

        // Physical
        public string Stackable { get; set; }
        public string DeckOption { get; set; }

        // visualisation
        public ColorBy ColorPreference { get; set; }

        // Block related
        public double? TowerOdSmall { get; set; }
        public double? TowerOdLarge { get; set; }
        public double? TowerAddToLengthEachSide { get; set; }
        public double? TowerFrameHeight { get; set; }
        public double? TowerFrameWidth { get; set; }

        // text display
        public CargoTextMode TextMode { get; set; }

        public bool ForceScale { get; set; }


        /// <summary>
        /// Checks required fields in a fixed order and reports only the first failure. On success
        /// message is set to null.
        /// </summary>
        public bool TryValidate(out string message)
        {
            if (string.IsNullOrWhiteSpace(Items))
            {
                message = "Items is required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(PortOfLoading) || string.IsNullOrWhiteSpace(PortOfDestination))
            {
                message = "POL and POD are required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(Reference))
            {
                message = "Reference is required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(Stackable) || string.IsNullOrWhiteSpace(DeckOption))
            {
                message = "Stackable and Deck option are required.";
                return false;
            }

            // When a block source path is given, the block can supply the geometry, so Length,
            // Width and Height may be left empty unless ForceScale demands them. For example, with
            // a path set, ForceScale false and Length null, validation passes; with ForceScale
            // true it fails.
            var hasBlock = !string.IsNullOrWhiteSpace(BlockSourcePath);

            if (Weight is null or <= 0)
            {
                message = "Weight must be a positive number.";
                return false;
            }

            if ((!hasBlock || ForceScale) &&
                (Length is null or <= 0 || Width is null or <= 0 || Height is null or <= 0))
            {
                message = "Length, Width, Height and Weight must be positive numbers.";
                return false;
            }

            // A CoG that equals the origin within RhinoMath.ZeroTolerance is treated as missing,
            // so exactly (0,0,0) can never be accepted as a local CoG.
            if (LocalCog is null || LocalCog.Value.EpsilonEquals(Point3d.Origin, RhinoMath.ZeroTolerance))
            {
                message = "Local CoG is required.";
                return false;
            }

            message = null;
            return true;
        }
    }
}

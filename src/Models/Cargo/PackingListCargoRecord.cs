/*
 * Holds one packing-list row as read from an import and turns it into a cargo create DTO and a
 * placement transform. ToCreateDto trims text, fills defaults for a missing reference, stacking or
 * deck value, and passes the sizes on or not depending on whether a block path and usable sizes
 * are present. BuildInsertionTransform places the cargo so its centre of gravity lands on the
 * imported position. PackingListPreviewData carries the file path, headers and rows shown before
 * mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriLor.Constants;
using LanriLor.Utilities;
using Rhino.Geometry;

namespace LanriLor.Models.Cargo
{
    /// <summary>
    /// Cargo record read from a packing list import.
    /// </summary>
    public sealed class PackingListCargoRecord
    {
        public string Items { get; set; }
        public string BlockPath { get; set; }
        public int Quantity { get; set; }
        public double Length { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Weight { get; set; }
        public double CogX { get; set; }
        public double CogY { get; set; }
        public double CogZ { get; set; }
        public string PortOfLoading { get; set; }
        public string PortOfDestination { get; set; }
        public string Reference { get; set; }
        public string Stackable { get; set; }
        public string DeckOption { get; set; }
        public double LPosition { get; set; }
        public double TPosition { get; set; }
        public double VPosition { get; set; }
        public double RotationDegrees { get; set; }
        public double TowerOdSmall { get; set; }
        public double TowerOdLarge { get; set; }
        public double TowerAddToLengthEachSide { get; set; }
        public double TowerFrameHeight { get; set; }
        public double TowerFrameWidth { get; set; }

        /// <summary>
        /// Weight and centre of gravity pass through unchanged; the five tower values are copied
        /// only for CargoType.TowerSection and are null for every other type.
        /// </summary>
        public CargoCreateUpdateDto ToCreateDto(ColorBy colorPreference, CargoType cargoType)
        {
            var normalizedPortOfLoading = PortOfLoading?.Trim();
            var normalizedPortOfDestination = PortOfDestination?.Trim();
            var hasBlock = !string.IsNullOrWhiteSpace(BlockPath);
            // All three sizes must be above RhinoMath.ZeroTolerance, so zero, negative or
            // missing sizes count as unmeasured.
            var hasMeasurements = Length > Rhino.RhinoMath.ZeroTolerance && Width > Rhino.RhinoMath.ZeroTolerance && Height > Rhino.RhinoMath.ZeroTolerance;
            // Three cases follow: no block path keeps the sizes as read, even zeros; a block path
            // with all sizes measured keeps them and sets ForceScale; a block path with any size
            // unmeasured sends null sizes and ForceScale false.
            var canUseBlockFallback = hasBlock && hasMeasurements;

            // A blank reference becomes POL-POD from BuildCargoReference, and a blank Stackable or
            // DeckOption becomes a dash; for example POL " AAA " and POD "BBB" with no reference
            // give AAA-BBB.
            return new CargoCreateUpdateDto
            {
                CargoType = cargoType,
                Items = Items?.Trim(),
                BlockSourcePath = BlockPath?.Trim(),
                PortOfLoading = normalizedPortOfLoading,
                PortOfDestination = normalizedPortOfDestination,
                Reference = string.IsNullOrWhiteSpace(Reference)
                    ? BuildCargoReference(normalizedPortOfLoading, normalizedPortOfDestination)
                    : Reference.Trim(),
                Stackable = string.IsNullOrWhiteSpace(Stackable) ? "-" : Stackable.Trim(),
                DeckOption = string.IsNullOrWhiteSpace(DeckOption) ? "-" : DeckOption.Trim(),
                Weight = Weight,
                Length = hasBlock && !canUseBlockFallback ? null : Length,
                Width = hasBlock && !canUseBlockFallback ? null : Width,
                Height = hasBlock && !canUseBlockFallback ? null : Height,
                LocalCog = new Point3d(CogX, CogY, CogZ),
                ColorPreference = colorPreference,
                TowerOdSmall = cargoType == CargoType.TowerSection ? TowerOdSmall : null,
                TowerOdLarge = cargoType == CargoType.TowerSection ? TowerOdLarge : null,
                TowerAddToLengthEachSide = cargoType == CargoType.TowerSection ? TowerAddToLengthEachSide : null,
                TowerFrameHeight = cargoType == CargoType.TowerSection ? TowerFrameHeight : null,
                TowerFrameWidth = cargoType == CargoType.TowerSection ? TowerFrameWidth : null,
                ForceScale = canUseBlockFallback
            };
        }

        public Transform BuildInsertionTransform()
        {
            var targetPoint = new Point3d(LPosition, TPosition, VPosition);
            // A position exactly at the origin counts as no position, so the cargo keeps its own
            // coordinates.
            if (targetPoint.Equals(Point3d.Origin))
            {
                return Transform.Identity;
            }

            // Only the centre of gravity goes through MetersToMillimeters; the L, T and V
            // positions are used as they stand.
            var localCog = new Point3d(
                MathUtils.MetersToMillimeters(CogX),
                MathUtils.MetersToMillimeters(CogY),
                MathUtils.MetersToMillimeters(CogZ));

            // Moves the centre of gravity onto the target: a CoG of (1, 0, 0) becomes (1000, 0,
            // 0), and with a target of (5000, 0, 0) the shift is (4000, 0, 0).
            var translation = Transform.Translation(targetPoint - localCog);
            if (Math.Abs(RotationDegrees) <= Rhino.RhinoMath.ZeroTolerance)
            {
                return translation;
            }

            // The product applies the translation first, then turns the result about a vertical
            // axis through the target point, so the centre of gravity stays on the target.
            return Transform.Rotation(MathUtils.AngleToRadians(RotationDegrees), Vector3d.ZAxis, targetPoint) * translation;
        }

        /// <summary>
        /// Gives N/A unless both ports are non-blank.
        /// </summary>
        private static string BuildCargoReference(string pol, string pod)
        {
            if (!string.IsNullOrWhiteSpace(pol) && !string.IsNullOrWhiteSpace(pod))
            {
                return $"{pol}-{pod}";
            }

            return "N/A";
        }
    }

    /// <summary>
    /// Preview data shown in the import dialog before mapping.
    /// </summary>
    public sealed class PackingListPreviewData
    {
        public string FilePath { get; set; }
        public IReadOnlyList<string> Headers { get; set; }
        public IReadOnlyList<string[]> Rows { get; set; }
    }
}

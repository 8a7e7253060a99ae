/*
 * Gathers hatch covers, loaded cargo and tank states from the Rhino document and posts them as one
 * stability request to a service on localhost. Each cover becomes a world centre of gravity plus
 * an orientation, which is classified from rotation angles taken from its instance transform. Each
 * loaded cargo becomes its weight, centre of gravity and bounding-box size. Tank states come from
 * JSON stored under a document key. The HTTP call is awaited synchronously, and the summary popup
 * appears only when it reports success.
 */
using LanriLor.Models.Cargo;
using LanriLor.Models.Dto;
using LanriLor.Utilities;
using LanriLor.Utilities.SelectionUtils;
using LanriLor.Clients;
using LanriLor.Utilities.CargoUtils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace LanriLor.Commands.Loco3
{
    public class CheckStability : Command
    {
        /// <summary>
        /// Used in two ways: an angle must exceed it in absolute value to count as a rotation at
        /// all, and must lie within it of 90° to count as a right-angle rotation.
        /// </summary>
        private const double CoverOrientationToleranceDegrees = 10.0;

        public static CheckStability Instance { get; private set; }
        public CheckStability()
        {
            Instance = this;
        }

        public override string EnglishName => "br_CheckStability";


        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string shipType = DocumentUtils.GetDocumentKeyValue(doc, "Ship_Type");

            var coverObjs = BlockSelectionUtils.FindBlockMatchAllKeys(doc, BlockSelectionUtils.CoverKeys, Enums.SearchScope.InstanceOnly);
            // Covers whose centre of gravity cannot be computed are left out, so the request can
            // hold fewer covers than matching blocks.
            GetCoverList(coverObjs, out List<CoverDto> coverList);

            var cargoObjects = BlockSelectionUtils.FindBlockMatchAllKeys(doc, BlockSelectionUtils.CargoKeys, Enums.SearchScope.InstanceOnly);
            GetCargoList(doc, cargoObjects, out List<CargoDto> cargoList);

            GetTankStateList(doc, out List<TankStateDto> tankStateList);


            var stabilityRequest = new StabilityRequestDto(shipType, coverList, cargoList, tankStateList);
            var loco3Port = DocumentUtils.GetDocumentKeyValue(doc, "Loco3_Port");

            string baseUrl = $"http://localhost:{loco3Port}";

            Logger.Info($"Loco3 port {loco3Port} => Request check for {coverList.Count} covers, {cargoList.Count} cargos!");

            // The call runs on a thread-pool task while the command thread blocks on it, so its
            // continuations are not posted back to the blocked Rhino thread. The result is the
            // success flag from ApiSafeCall.RunAsync.
            bool success = Task.Run(async () =>
            {
                var loco3Client = ApiClientFactory.GetRefitClient<ILocoClientApi>(baseUrl);

                return await ApiSafeCall.RunAsync(
                () => loco3Client.ImportStowagePlan(stabilityRequest), "ImportStowagePlan");

            }).GetAwaiter().GetResult();

            // After a failed call no summary is shown, and Rhino sees the command as failed.
            if (!success)
            {
                return Result.Failure;
            }

            PopupUtils.ShowInfo(
                BuildStabilitySummary(coverList, cargoList),
                "Check Stability");

            return Result.Success;
        }

        /// <summary>
        /// The list is created before the loop, so no matching covers gives an empty list rather
        /// than null.
        /// </summary>
        private void GetCoverList(IReadOnlyList<InstanceObject> coverObjs, out List<CoverDto> coverList)
        {
            coverList = new List<CoverDto>();

            foreach (var coverObj in coverObjs)
            {
                var id = RhinoObjectUtils.GetString(coverObj, "Id", "");
                var coverCog = RhinoObjectUtils.GetWorldCog(coverObj);

                // Point3d.Unset marks a centre of gravity that could not be determined. Such a
                // cover is skipped instead of failing the whole command.
                if (Point3d.Unset.Equals(coverCog))
                {
                    Logger.Debug($"Skip error for cover {id} and continue with next cover");
                    continue;
                }

                var coverOrientation = GetCoverOrientation(coverObj, id);
                var coverDto = new CoverDto(id, coverCog.X, coverCog.Y, coverCog.Z, coverOrientation);

                coverList.Add(coverDto);
            }
        }

        /// <summary>
        /// Only loaded cargo with a valid world bounding box is converted; unloaded cargo and
        /// invalid boxes are skipped.
        /// </summary>
        private void GetCargoList(RhinoDoc doc, IReadOnlyList<InstanceObject> cargoObjects, out List<CargoDto> cargoList)
        {
            cargoList = new List<CargoDto>();

            foreach (var obj in cargoObjects)
            {
                SpecialCargo cargo = CargoUtilities.GetCargoData(doc, obj);

                if (!cargo.Loaded) continue;

                var bbox = RhinoObjectUtils.GetWorldBoundingBox(obj, Transform.Identity, true, false);

                if (!bbox.IsValid)
                {
                    Logger.Warn($"Bounding box cargo data is invalid {cargo.Items}. Skip this cargo for stability check!!");
                    continue;
                }

                // The last three values are the centre of gravity relative to the box's min
                // corner. For example, min (10,0,2), max (14,3,5) and centre of gravity (12,1.5,3)
                // give size 4×3×3 and offset (2,1.5,1).
                Point3d bboxMin = bbox.Min;
                Point3d bboxMax = bbox.Max;
                var cargoDto = new CargoDto(
                    cargo.Items,
                    cargo.Weight,
                    cargo.WorldCog.X,
                    cargo.WorldCog.Y,
                    cargo.WorldCog.Z,
                    bboxMax.X - bboxMin.X,
                    bboxMax.Y - bboxMin.Y,
                    bboxMax.Z - bboxMin.Z,
                    cargo.WorldCog.X - bboxMin.X,
                    cargo.WorldCog.Y - bboxMin.Y,
                    cargo.WorldCog.Z - bboxMin.Z
                    );

                cargoList.Add(cargoDto);
            }
        }

        private void GetTankStateList(RhinoDoc doc, out List<TankStateDto> listTanks)
        {
            var jsonString = DocumentUtils.GetDocumentKeyValue(doc, "Loco3_Tankstates");
            listTanks = ObjectMapper.DeserializeList<TankStateDto>(jsonString);
        }

        /// <summary>
        /// The checks run in a fixed order. A near-right-angle Y rotation wins first, then any X or
        /// Y rotation above tolerance, then Z. For example, Y 85° gives BULKHEAD even with X at
        /// 30°. Y 5°, X 5° and Z 88° give PANEL_LONGITUDINAL. Z 45° alone gives PANEL_TRANSVERSE.
        /// </summary>
        private CoverOrientation GetCoverOrientation(InstanceObject coverObj, string coverId)
        {
            if (!TryGetCoverRotationAnglesDegrees(coverObj.InstanceXform, out var rotationAngles))
            {
                Logger.Warn($"Cover {coverId} rotation is invalid. Default to {CoverOrientation.PANEL_TRANSVERSE}.");
                return CoverOrientation.PANEL_TRANSVERSE;
            }

            bool hasRightAngleWidthRotation = IsNearRightAngleRotation(rotationAngles.Y);
            bool hasMeaningfulWidthRotation =
                HasMeaningfulRotation(rotationAngles.Y)
                || HasMeaningfulRotation(rotationAngles.X);
            bool hasRightAngleLengthRotation = IsNearRightAngleRotation(rotationAngles.Z);

            // Only a width change should map to a bulkhead cover.
            if (hasRightAngleWidthRotation)
            {
                return CoverOrientation.BULKHEAD;
            }

            // Every other rotation (including length/off-axis) is treated as transverse.
            if (hasMeaningfulWidthRotation)
            {
                return CoverOrientation.PANEL_TRANSVERSE;
            }

            // Without a right-angle rotation about Z the cover stays transverse.
            if (!hasRightAngleLengthRotation)
            {
                return CoverOrientation.PANEL_TRANSVERSE;
            }

            return CoverOrientation.PANEL_LONGITUDINAL;
        }

        /// <summary>
        /// Reads the upper-left 3×3 of the transform as a Z·Y·X Euler rotation. Atan2 yields angles
        /// in (-180°, 180°] and Asin yields angles in [-90°, 90°]. An invalid or non-affine
        /// transform returns false, and the caller then defaults the cover to transverse.
        /// </summary>
        private static bool TryGetCoverRotationAnglesDegrees(
            Transform transform,
            out RotationAngles rotationAngles)
        {
            rotationAngles = default;
            if (!transform.IsValid || !transform.IsAffine)
            {
                return false;
            }

            // rotx = atan(m21 / m22), roty = asin(-m20), rotz = atan(m10 / m00).
            double rotX = Math.Atan2(transform.M21, transform.M22);
            // Clamping keeps the Asin argument in [-1, 1], so rounding or scaling in the matrix
            // cannot produce NaN.
            double rotY = Math.Asin(Math.Min(1.0, Math.Max(-1.0, -transform.M20)));
            double rotZ = Math.Atan2(transform.M10, transform.M00);

            rotationAngles = new RotationAngles(
                   MathUtils.NormalizeAngleDegrees(MathUtils.RadiansToAngle(rotX)),
                   MathUtils.NormalizeAngleDegrees(MathUtils.RadiansToAngle(rotY)),
                   MathUtils.NormalizeAngleDegrees(MathUtils.RadiansToAngle(rotZ)));

            // This logs the raw angles before normalisation, so they can differ from the values
            // used for classification.
            Logger.Debug($"Rotation angle x,y,z: {MathUtils.RadiansToAngle(rotX):F2}, {MathUtils.RadiansToAngle(rotY):F2}, {MathUtils.RadiansToAngle(rotZ):F2}");

            return true;
        }


        private static bool HasMeaningfulRotation(double angleDegrees)
        {
            return Math.Abs(angleDegrees) > CoverOrientationToleranceDegrees;
        }

        /// <summary>
        /// Uses the absolute value, so 90° and -90° both match. With the 10° tolerance, 81° matches
        /// and 79° does not.
        /// </summary>
        private static bool IsNearRightAngleRotation(double angleDegrees)
        {
            return Math.Abs(Math.Abs(angleDegrees) - 90.0) <= CoverOrientationToleranceDegrees;
        }

        /// <summary>
        /// Any orientation other than longitudinal or bulkhead counts as transverse. The totals
        /// reflect only the items actually sent.
        /// </summary>
        private static string BuildStabilitySummary(
        IReadOnlyList<CoverDto> coverList,
        IReadOnlyList<CargoDto> cargoList)
        {

            int bulkheadCovers = 0;
            int longitudinalCovers = 0;
            int transverseCovers = 0;

            foreach (var cover in coverList)
            {
                switch (cover.Orientation)
                {
                    case CoverOrientation.PANEL_LONGITUDINAL:
                        longitudinalCovers++;
                        break;
                    case CoverOrientation.BULKHEAD:
                        bulkheadCovers++;
                        break;
                    default:
                        transverseCovers++;
                        break;
                }
            }
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("Stability request sent successfully.");
            stringBuilder.AppendLine($"-Total covers: {coverList.Count}");
            stringBuilder.AppendLine($"\tBulkhead covers: {bulkheadCovers}");
            stringBuilder.AppendLine($"\tLongitudinal covers: {longitudinalCovers}");
            stringBuilder.AppendLine($"\tTransverse covers: {transverseCovers}");
            stringBuilder.AppendLine($"-Total cargos: {cargoList.Count}");

            stringBuilder.Append("Please check loco3 program for detail report!");

            return stringBuilder.ToString();
        }

        private readonly struct RotationAngles
        {
            public RotationAngles(double x, double y, double z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            public double X { get; }
            public double Y { get; }
            public double Z { get; }
        }
    }
}

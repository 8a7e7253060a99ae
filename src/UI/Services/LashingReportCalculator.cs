/*
 * Turns one lashing report input into a LashingSnapshot of accelerations, forces, per-lashing
 * figures, capacities and pass/fail statuses, all scaled from the tables in
 * LashingReportReferenceData. Calculate runs the steps in a fixed order. It builds the range
 * messages, stops early when B/GM is below 4, then derives accelerations, the external forces and
 * the summed lashing capacities before packing them into the snapshot. Each lashing is evaluated
 * by both the Advanced and the alternative method so the breakdown table can show both, while the
 * selected method decides which sums feed the capacities. The calculator holds only the reference
 * data, so one instance can serve repeated calls.
 */
using System;
using System.Collections.Generic;
using LanriLor.Models.Lashing;
using LanriLor.Utilities;

namespace LanriLor.UI.Services
{
    public sealed class LashingReportCalculator
    {
        /// <summary>
        /// The maximum securing load is divided by this to give the per-lashing capacity for the
        /// Advanced method, so a load of 30 gives 20.
        /// </summary>
        private const double AdvancedCapacityDivisor = 1.5;
        /// <summary>
        /// Alternative-method counterpart of the divisor above, so a load of 27 gives 20.
        /// </summary>
        private const double AlternativeCapacityDivisor = 1.35;
        /// <summary>
        /// Scales only the alternative tipping sums, both in the capacities and in the breakdown
        /// rows; Advanced tipping sums are used unscaled.
        /// </summary>
        private const double AlternativeTippingReduction = 0.9;
        /// <summary>
        /// A lashing is dropped from alternative tipping when its vertical angle is below this and
        /// its horizontal angle is above the next limit; both comparisons are strict, so an angle
        /// of exactly 45 never triggers exclusion.
        /// </summary>
        private const double TippingExclusionVerticalLimit = 45;
        /// <summary>
        /// Also marks a lashing as high beta when it stays in alternative tipping with a horizontal
        /// angle above this.
        /// </summary>
        private const double TippingExclusionHorizontalLimit = 45;

        private readonly LashingReportReferenceData _referenceData;


        /// <summary>
        /// Null reference data is rejected at once, because every calculation step reads its
        /// position lists and tables.
        /// </summary>
        public LashingReportCalculator(LashingReportReferenceData referenceData)
        {
            _referenceData = referenceData ?? throw new ArgumentNullException(nameof(referenceData));
        }

        /// <summary>
        /// Runs the whole report for one input. The input's Lashings list must be non-null, and the
        /// reference position lists must be non-empty, because index 0 is the fallback selection
        /// and is read from the acceleration arrays.
        /// </summary>
        public LashingSnapshot Calculate(LashingReportInput input)
        {
            if (input == null)
            {
                Logger.Error("Invalid input for lashing calculator!");
                throw new ArgumentNullException(nameof(input));
            }

            // A selected value missing from the list falls back to index 0, so an unknown position
            // still yields a result for the first table row or column.
            var verticalIndex = GetSelectedIndex(_referenceData.VerticalPositions, input.SelectedVerticalPosition);
            var longitudinalIndex = GetSelectedIndex(_referenceData.LongitudinalPositions, input.SelectedLongitudinalPosition);
            // Messages are built before the B/GM check so the early return below still carries the
            // range warnings, including the one saying B/GM is too small.
            var messages = BuildMessages(input.Lpp, input.Beam, input.Speed, input.Gm);
            // A zero or negative GM gives 0 here, which the next check treats as invalid, so no
            // division by zero reaches the tables.
            var beamOverGm = input.Gm > 0 ? input.Beam / input.Gm : 0;

            if (IsNotValidGm(beamOverGm))
            {
                // Only Messages is filled; every numeric, status and table property keeps whatever
                // default LashingSnapshot gives it.
                return new LashingSnapshot { Messages = messages };
            }

            var acceleration = CalculateAccelerations(input, verticalIndex, longitudinalIndex, beamOverGm);
            // The angle range warning is appended after the Lpp, B/GM and speed messages, and the
            // tipping notes come last, which fixes the order the user reads them in.
            var angleSummary = CalculateAngleSummary(input.Lashings);
            AddAngleWarnings(angleSummary.MinimumAngle, angleSummary.MaximumAngle, messages);

            // Forces need the selected accelerations, and the lashing capacities need both the
            // weight from the forces and the vertical acceleration, so these steps must run in
            // this order.
            var forces = CalculateForces(input, acceleration);
            var lashing = CalculateLashingData(input, forces, acceleration.VerticalAcceleration);
            AddTippingMessages(input.SelectedCalculationMethod, lashing, messages);

            return CreateSnapshot(input, messages, acceleration, forces, lashing);
        }

        /// <summary>
        /// Fills the whole acceleration table, not just the selected cell, because the snapshot
        /// shows every row. Transverse values are base table entries times the speed-length
        /// correction and a per-row position correction. Longitudinal values, one per vertical row,
        /// and vertical values, one per longitudinal column, are scaled only by the speed-length
        /// correction. The base arrays must be at least as large as the position lists or indexing
        /// throws.
        /// </summary>
        private AccelerationCalculation CalculateAccelerations(
            LashingReportInput input,
            int selectedVerticalIndex,
            int selectedLongitudinalIndex,
            double beamOverGm)
        {
            // Computed once and shared by every cell. It is 0 for Lpp below 30, which zeroes all
            // accelerations while the calculation carries on.
            var speedLengthCorrection = CalculateSpeedLengthCorrection(input.Lpp, input.Speed);
            var transverseMatrix = new double[_referenceData.VerticalPositions.Count, _referenceData.LongitudinalPositions.Count];
            var longitudinalAccelerations = new double[_referenceData.VerticalPositions.Count];
            var verticalAccelerations = new double[_referenceData.LongitudinalPositions.Count];
            var transverseRows = new List<AccelerationTableRow>(_referenceData.VerticalPositions.Count);

            for (var verticalIndex = 0; verticalIndex < _referenceData.VerticalPositions.Count; verticalIndex++)
            {
                // The position correction depends only on the vertical row and B/GM, so it is
                // taken outside the inner loop.
                var positionCorrection = CalculatePositionCorrection(verticalIndex, beamOverGm);
                var rowValues = new double[_referenceData.LongitudinalPositions.Count];

                for (var longitudinalIndex = 0; longitudinalIndex < _referenceData.LongitudinalPositions.Count; longitudinalIndex++)
                {
                    rowValues[longitudinalIndex] =
                        _referenceData.BaseTransverseAccelerations[verticalIndex][longitudinalIndex] *
                        speedLengthCorrection *
                        positionCorrection;

                    // Kept in the matrix as well as the row array, because the row goes to the
                    // display table while the selected cell is read back from the matrix.
                    transverseMatrix[verticalIndex, longitudinalIndex] = rowValues[longitudinalIndex];
                }

                longitudinalAccelerations[verticalIndex] =
                    _referenceData.BaseLongitudinalAccelerations[verticalIndex] *
                    speedLengthCorrection;

                transverseRows.Add(AccelerationTableRow.FromValues(
                    _referenceData.VerticalPositions[verticalIndex].Label,
                    rowValues,
                    longitudinalAccelerations[verticalIndex]));
            }

            // Vertical accelerations vary only along the longitudinal positions, so they fill a
            // single row shown separately as Vertical az.
            for (var longitudinalIndex = 0; longitudinalIndex < _referenceData.LongitudinalPositions.Count; longitudinalIndex++)
            {
                verticalAccelerations[longitudinalIndex] =
                    _referenceData.BaseVerticalAccelerations[longitudinalIndex] *
                    speedLengthCorrection;
            }

            // The selected transverse acceleration is the matrix cell at both chosen indices, the
            // vertical one depends only on the longitudinal index and the longitudinal one only on
            // the vertical index.
            return new AccelerationCalculation
            {
                SpeedLengthCorrection = speedLengthCorrection,
                BeamOverGm = beamOverGm,
                TransverseAcceleration = transverseMatrix[selectedVerticalIndex, selectedLongitudinalIndex],
                VerticalAcceleration = verticalAccelerations[selectedLongitudinalIndex],
                LongitudinalAcceleration = longitudinalAccelerations[selectedVerticalIndex],
                TransverseRows = transverseRows,
                VerticalRows = new[] { AccelerationTableRow.FromValues("Vertical az", verticalAccelerations) }
            };
        }

        /// <summary>
        /// Weight is mass times 9.81. The transverse and longitudinal forces add mass times
        /// acceleration to the wind and sea inputs exactly as given, with no further scaling. The
        /// tipping moment is the transverse force times the tipping lever arm. For example, mass 10
        /// and transverse acceleration 5 with wind 3 and sea 2 give a transverse force of 55, and a
        /// lever arm of 2 makes the moment 110.
        /// </summary>
        private static ForceCalculation CalculateForces(LashingReportInput input, AccelerationCalculation acceleration)
        {
            var weightForce = input.CargoMass * 9.81;
            var transverseForce = (input.CargoMass * acceleration.TransverseAcceleration) +
                                  input.WindExposedAreaTransverse +
                                  input.SeaExposedAreaTransverse;
            var longitudinalForce = (input.CargoMass * acceleration.LongitudinalAcceleration) +
                                    input.WindExposedAreaLongitudinal +
                                    input.SeaExposedAreaLongitudinal;
            var tippingMoment = transverseForce * input.TippingLeverArm;

            return new ForceCalculation
            {
                WeightForce = weightForce,
                TransverseForce = transverseForce,
                LongitudinalForce = longitudinalForce,
                TippingMoment = tippingMoment
            };
        }

        /// <summary>
        /// Walks every lashing once, computing both methods' per-lashing figures and summing them
        /// by direction into twelve running totals passed by ref to the helpers. After the loop the
        /// selected method picks which totals join the friction and stability terms, while the
        /// breakdown rows always receive both sets. An empty lashing list leaves all totals at 0,
        /// so the capacities reduce to the friction and stability terms alone.
        /// </summary>
        private LashingAggregation CalculateLashingData(
            LashingReportInput input,
            ForceCalculation forces,
            double verticalAcceleration)
        {
            var calculationRows = new List<LashingCalculationRow>(input.Lashings.Count);
            // Lashing numbers are collected in input order and repeat if the input repeats them;
            // they feed the tipping messages and the excluded summary.
            var excludedLashings = new List<int>();
            var highBetaLashings = new List<int>();

            var advancedForward = 0.0;
            var advancedAft = 0.0;
            var advancedPort = 0.0;
            var advancedStarboard = 0.0;
            var advancedTipPort = 0.0;
            var advancedTipStarboard = 0.0;

            var alternativeForward = 0.0;
            var alternativeAft = 0.0;
            var alternativePort = 0.0;
            var alternativeStarboard = 0.0;
            var alternativeTipPort = 0.0;
            var alternativeTipStarboard = 0.0;

            foreach (var lashing in input.Lashings)
            {
                // The adjusted angle is always computed and shown in the row, but it drives the
                // lever arm only outside the Advanced method.
                var adjustedAngle = CalculateAdjustedAngle(lashing.VerticalAngle, lashing.HorizontalAngle);
                // The lever arm follows the selected method and is then used for both the Advanced
                // and the alternative tipping sums, so switching methods changes both tipping
                // columns of the breakdown. With distance 2 and a vertical angle of 30, the
                // Advanced arm is 2 × sin 30 = 1.
                var leverArm = input.SelectedCalculationMethod == LashingCalculationMethod.Advanced
                    ? lashing.HorizontalDistance * Math.Sin(MathUtils.AngleToRadians(lashing.VerticalAngle))
                    : lashing.HorizontalDistance * Math.Sin(MathUtils.AngleToRadians(adjustedAngle));

                // Friction times sin plus cos of the vertical angle. With friction 0.3 and 30
                // degrees this is 0.15 + 0.866 = 1.016, so a capacity of 20 adds about 20.3 to its
                // one direction.
                var advancedFactor = (input.Friction * Math.Sin(MathUtils.AngleToRadians(lashing.VerticalAngle))) +
                                     Math.Cos(MathUtils.AngleToRadians(lashing.VerticalAngle));
                var advancedCs = lashing.MaxSecuringLoad / AdvancedCapacityDivisor;

                // The alternative factors split the horizontal part by the horizontal angle: Fx
                // uses its sine for the longitudinal axis and Fy its cosine for the transverse
                // axis. At a horizontal angle of 0, Fx is only the friction term while Fy equals
                // the Advanced factor.
                var alternativeFx = (input.Friction * Math.Sin(MathUtils.AngleToRadians(lashing.VerticalAngle))) +
                                    (Math.Cos(MathUtils.AngleToRadians(lashing.VerticalAngle)) *
                                     Math.Sin(MathUtils.AngleToRadians(lashing.HorizontalAngle)));
                var alternativeFy = (input.Friction * Math.Sin(MathUtils.AngleToRadians(lashing.VerticalAngle))) +
                                    (Math.Cos(MathUtils.AngleToRadians(lashing.VerticalAngle)) *
                                     Math.Cos(MathUtils.AngleToRadians(lashing.HorizontalAngle)));
                var alternativeCs = lashing.MaxSecuringLoad / AlternativeCapacityDivisor;

                // Advanced credits each lashing to a single direction, whereas the alternative
                // sliding step below can credit the same lashing both longitudinally and
                // transversely.
                AddAdvancedContributions(
                    lashing,
                    advancedFactor,
                    advancedCs,
                    leverArm,
                    ref advancedForward,
                    ref advancedAft,
                    ref advancedPort,
                    ref advancedStarboard,
                    ref advancedTipPort,
                    ref advancedTipStarboard);

                AddAlternativeSlidingContributions(
                    lashing,
                    alternativeFx,
                    alternativeFy,
                    alternativeCs,
                    ref alternativeForward,
                    ref alternativeAft,
                    ref alternativePort,
                    ref alternativeStarboard);

                // Exclusion is decided whatever method is selected, but it removes the lashing
                // only from the alternative tipping sum; the Advanced tipping sum ignores it.
                var excludedFromTipping = IsExcludedFromAlternativeTipping(lashing.VerticalAngle, lashing.HorizontalAngle);
                if (excludedFromTipping)
                {
                    excludedLashings.Add(lashing.Number);
                }

                // Depends on the exclusion result above: a lashing counts here only if it stayed
                // in alternative tipping with a horizontal angle above 45 and a positive lever
                // arm.
                var highBetaIncluded = IsHighBetaAlternativeTippingIncluded(excludedFromTipping, lashing.HorizontalAngle, leverArm);
                if (highBetaIncluded)
                {
                    highBetaLashings.Add(lashing.Number);
                }

                if (!excludedFromTipping)
                {
                    AddAlternativeTippingContribution(
                        lashing,
                        alternativeCs,
                        leverArm,
                        ref alternativeTipPort,
                        ref alternativeTipStarboard);
                }

                calculationRows.Add(CreateCalculationRow(
                    lashing,
                    adjustedAngle,
                    leverArm,
                    advancedFactor,
                    advancedCs,
                    alternativeFx,
                    alternativeFy,
                    alternativeCs,
                    excludedFromTipping,
                    highBetaIncluded));
            }

            // From here on, only the selected method's totals enter the capacities.
            var useAdvanced = input.SelectedCalculationMethod == LashingCalculationMethod.Advanced;
            // Transverse capacity is friction times weight plus that side's lashing sum. Friction
            // 0.3 with weight 98.1 gives a base of 29.43 on each side.
            var transverseCapacityPort = (forces.WeightForce * input.Friction) +
                                         (useAdvanced ? advancedPort : alternativePort);
            var transverseCapacityStarboard = (forces.WeightForce * input.Friction) +
                                              (useAdvanced ? advancedStarboard : alternativeStarboard);
            // Longitudinal friction uses the weight reduced by mass times vertical acceleration.
            // Mass 10, az 2 and friction 0.3 give 0.3 × (98.1 − 20) = 23.43. Transverse capacity
            // does not take this reduction.
            var baseLongitudinalCapacity = input.Friction * (forces.WeightForce - (input.CargoMass * verticalAcceleration));
            var longitudinalCapacityForward = baseLongitudinalCapacity +
                                              (useAdvanced ? advancedForward : alternativeForward);
            var longitudinalCapacityAft = baseLongitudinalCapacity +
                                          (useAdvanced ? advancedAft : alternativeAft);
            // Tipping capacity is the stability lever arm times weight plus the lashing moments,
            // with the alternative moments scaled by 0.9 before they are added.
            var tippingCapacityPort = (input.StabilityLeverArm * forces.WeightForce) +
                                      (useAdvanced ? advancedTipPort : AlternativeTippingReduction * alternativeTipPort);
            var tippingCapacityStarboard = (input.StabilityLeverArm * forces.WeightForce) +
                                           (useAdvanced ? advancedTipStarboard : AlternativeTippingReduction * alternativeTipStarboard);

            return new LashingAggregation
            {
                CalculationRows = calculationRows,
                CapacityBreakdowns = CreateCapacityBreakdowns(
                    advancedForward,
                    advancedAft,
                    advancedPort,
                    advancedStarboard,
                    advancedTipPort,
                    advancedTipStarboard,
                    alternativeForward,
                    alternativeAft,
                    alternativePort,
                    alternativeStarboard,
                    alternativeTipPort,
                    alternativeTipStarboard),
                ExcludedLashings = excludedLashings,
                HighBetaLashings = highBetaLashings,
                TransverseCapacityPort = transverseCapacityPort,
                TransverseCapacityStarboard = transverseCapacityStarboard,
                LongitudinalCapacityForward = longitudinalCapacityForward,
                LongitudinalCapacityAft = longitudinalCapacityAft,
                TippingCapacityPort = tippingCapacityPort,
                TippingCapacityStarboard = tippingCapacityStarboard
            };
        }

        /// <summary>
        /// Copies the intermediate results into the snapshot and derives a status for each
        /// capacity. Port and starboard compare against the same transverse force or tipping
        /// moment, and forward and aft against the same longitudinal force, because the forces
        /// carry no side.
        /// </summary>
        private LashingSnapshot CreateSnapshot(
            LashingReportInput input,
            IReadOnlyList<string> messages,
            AccelerationCalculation acceleration,
            ForceCalculation forces,
            LashingAggregation lashing)
        {
            // The excluded summary lists lashing numbers separated by spaces and is empty when
            // none were excluded, whatever method is selected.
            return new LashingSnapshot
            {
                Messages = messages,
                SelectedCalculationMethodLabel = GetChoiceLabel(
                    _referenceData.CalculationMethods,
                    (int)input.SelectedCalculationMethod,
                    "Advanced"),
                SpeedLengthCorrection = acceleration.SpeedLengthCorrection,
                BeamOverGm = acceleration.BeamOverGm,
                TransverseAcceleration = acceleration.TransverseAcceleration,
                VerticalAcceleration = acceleration.VerticalAcceleration,
                LongitudinalAcceleration = acceleration.LongitudinalAcceleration,
                TransverseForce = forces.TransverseForce,
                LongitudinalForce = forces.LongitudinalForce,
                TippingMoment = forces.TippingMoment,
                TransverseCapacityPort = lashing.TransverseCapacityPort,
                TransverseCapacityPortStatus = GetStatus(forces.TransverseForce, lashing.TransverseCapacityPort),
                TransverseCapacityStarboard = lashing.TransverseCapacityStarboard,
                TransverseCapacityStarboardStatus = GetStatus(forces.TransverseForce, lashing.TransverseCapacityStarboard),
                LongitudinalCapacityForward = lashing.LongitudinalCapacityForward,
                LongitudinalCapacityForwardStatus = GetStatus(forces.LongitudinalForce, lashing.LongitudinalCapacityForward),
                LongitudinalCapacityAft = lashing.LongitudinalCapacityAft,
                LongitudinalCapacityAftStatus = GetStatus(forces.LongitudinalForce, lashing.LongitudinalCapacityAft),
                TippingCapacityPort = lashing.TippingCapacityPort,
                TippingCapacityPortStatus = GetStatus(forces.TippingMoment, lashing.TippingCapacityPort),
                TippingCapacityStarboard = lashing.TippingCapacityStarboard,
                TippingCapacityStarboardStatus = GetStatus(forces.TippingMoment, lashing.TippingCapacityStarboard),
                ExcludedLashingSummary = lashing.ExcludedLashings.Count > 0
                    ? string.Join(" ", lashing.ExcludedLashings)
                    : string.Empty,
                AccelerationRows = acceleration.TransverseRows,
                VerticalAccelerationRows = acceleration.VerticalRows,
                CalculationRows = lashing.CalculationRows,
                CapacityBreakdowns = lashing.CapacityBreakdowns
            };
        }

        /// <summary>
        /// An empty list returns 0 and 0, which lies inside the warning range, so no angle warning
        /// is raised without lashings. Otherwise one pass finds the smallest and largest vertical
        /// angle.
        /// </summary>
        private static AngleSummary CalculateAngleSummary(IReadOnlyList<LashingInputData> lashings)
        {
            if (lashings.Count == 0)
            {
                return new AngleSummary();
            }

            var minimum = lashings[0].VerticalAngle;
            var maximum = minimum;

            for (var index = 1; index < lashings.Count; index++)
            {
                var angle = lashings[index].VerticalAngle;
                if (angle < minimum)
                {
                    minimum = angle;
                }

                if (angle > maximum)
                {
                    maximum = angle;
                }
            }

            return new AngleSummary
            {
                MinimumAngle = minimum,
                MaximumAngle = maximum
            };
        }

        /// <summary>
        /// Warns once for the whole set when any vertical angle falls outside -30 to 90; the bounds
        /// themselves pass.
        /// </summary>
        private static void AddAngleWarnings(double minimumAngle, double maximumAngle, ICollection<string> messages)
        {
            if (minimumAngle < -30 || maximumAngle > 90)
            {
                messages.Add("Warning: securing angle is outside the workbook range [-30, 90].");
            }
        }

        /// <summary>
        /// Both notes apply only outside the Advanced method, matching where exclusion and the 0.9
        /// reduction take effect. Numbers are joined with spaces in lashing order.
        /// </summary>
        private static void AddTippingMessages(
            LashingCalculationMethod calculationMethod,
            LashingAggregation lashing,
            ICollection<string> messages)
        {
            if (calculationMethod != LashingCalculationMethod.Advanced && lashing.ExcludedLashings.Count > 0)
            {
                messages.Add("Note: lashings excluded from tipping: " + string.Join(" ", lashing.ExcludedLashings));
            }

            if (calculationMethod != LashingCalculationMethod.Advanced && lashing.HighBetaLashings.Count > 0)
            {
                messages.Add("Warning: tipping capacity includes lashings with beta > 45 deg: " +
                             string.Join(" ", lashing.HighBetaLashings));
            }
        }

        /// <summary>
        /// The Lpp messages exclude one another: a note above 200, a warning between 0 and 30, a
        /// note from 30 up to 50, and none for 50 through 200 or for Lpp of 0 or less. B/GM
        /// messages appear only when both GM and beam are positive, and the speed note is
        /// independent of both.
        /// </summary>
        private static List<string> BuildMessages(double lpp, double beam, double speed, double gm)
        {
            var messages = new List<string>();
            var beamOverGm = gm > 0 && beam > 0 ? beam / gm : 0;

            if (lpp > 200)
            {
                messages.Add("Note: Lpp > 200. Accelerations are extrapolated outside the Annex 13 range.");
            }
            else if (lpp > 0 && lpp < 30)
            {
                messages.Add("Warning: Lpp < 30. The Lashcon IMO method is not applicable.");
            }
            else if (lpp >= 30 && lpp < 50)
            {
                messages.Add("Note: Lpp < 50. Accelerations are extrapolated outside the Annex 13 range.");
            }

            if (gm > 0 && beam > 0)
            {
                if (beamOverGm < 4)
                {
                    messages.Add("Warning! B/GM < 4. Transverse accelerations are not calculated.");
                }
                else if (beamOverGm < 7)
                {
                    messages.Add("Note! B/GM < 7 Accelerations are extrapolated outside the range given in Annex 13.");
                }
            }

            if (speed > 24)
            {
                messages.Add("Note: speed > 24 kn. Accelerations are extrapolated outside the Annex 13 range.");
            }

            return messages;
        }

        /// <summary>
        /// Returns 0 for Lpp below 30, which also keeps a negative Lpp away from the square root.
        /// For Lpp 100 and speed 20: 0.2 × 20 / √100 = 0.4, (34 − 600/100) / 100 = 0.28, and (0.4 +
        /// 0.28) / 0.58 ≈ 1.172.
        /// </summary>
        private static double CalculateSpeedLengthCorrection(double lpp, double speed)
        {
            if (lpp < 30)
            {
                return 0;
            }

            return (((0.2 * speed) / Math.Sqrt(lpp)) + ((34.0 - (600.0 / lpp)) / lpp)) / 0.58;
        }

        /// <summary>
        /// Returns 0 for an index outside the corrections list or for B/GM below 4, and 1 from B/GM
        /// 13 upward. Between those it reads the row's anchors at the neighbouring whole numbers:
        /// B/GM 7.4 interpolates Anchor(7) and Anchor(8) by 0.4.
        /// </summary>
        private double CalculatePositionCorrection(int positionIndex, double beamOverGm)
        {
            Logger.Debug($"Position index is {positionIndex}");

            if (positionIndex < 0 || positionIndex >= _referenceData.PositionCorrections.Count)
            {
                return 0;
            }

            if (beamOverGm < 4)
            {
                return 0;
            }

            if (beamOverGm >= 13)
            {
                return 1;
            }

            var definition = _referenceData.PositionCorrections[positionIndex];
            var lower = (int)Math.Floor(beamOverGm);
            var upper = (int)Math.Ceiling(beamOverGm);

            // Floor equals ceiling only for whole numbers, such as 9, which reads Anchor(9)
            // directly with no interpolation.
            if (lower == upper)
            {
                return definition.Anchor(lower);
            }

            var fraction = beamOverGm - lower;
            return MathUtils.Interpolate(definition.Anchor(lower), definition.Anchor(upper), fraction);
        }

        /// <summary>
        /// Adds factor times capacity to the one direction ResolveAdvancedDirection picks. Port and
        /// starboard lashings also add capacity times lever arm to that side's tipping sum. A
        /// lashing resolved to None matches no case and adds nothing.
        /// </summary>
        private static void AddAdvancedContributions(
            LashingInputData lashing,
            double advancedFactor,
            double advancedCs,
            double leverArm,
            ref double advancedForward,
            ref double advancedAft,
            ref double advancedPort,
            ref double advancedStarboard,
            ref double advancedTipPort,
            ref double advancedTipStarboard)
        {
            switch (ResolveAdvancedDirection(lashing.TransverseDirection, lashing.LongitudinalDirection))
            {
                case LashingAdvancedDirection.Port:
                    advancedPort += advancedFactor * advancedCs;
                    advancedTipPort += advancedCs * leverArm;
                    break;
                case LashingAdvancedDirection.Starboard:
                    advancedStarboard += advancedFactor * advancedCs;
                    advancedTipStarboard += advancedCs * leverArm;
                    break;
                case LashingAdvancedDirection.Forward:
                    advancedForward += advancedFactor * advancedCs;
                    break;
                case LashingAdvancedDirection.Aft:
                    advancedAft += advancedFactor * advancedCs;
                    break;
            }
        }

        /// <summary>
        /// The two axes are handled independently. A lashing set both forward and port adds
        /// capacity times Fx forward and capacity times Fy to port. An axis with neither named
        /// value adds nothing.
        /// </summary>
        private static void AddAlternativeSlidingContributions(
            LashingInputData lashing,
            double alternativeFx,
            double alternativeFy,
            double alternativeCs,
            ref double alternativeForward,
            ref double alternativeAft,
            ref double alternativePort,
            ref double alternativeStarboard)
        {
            if (lashing.LongitudinalDirection == LashingLongitudinalDirection.Forward)
            {
                alternativeForward += alternativeCs * alternativeFx;
            }
            else if (lashing.LongitudinalDirection == LashingLongitudinalDirection.Aft)
            {
                alternativeAft += alternativeCs * alternativeFx;
            }

            if (lashing.TransverseDirection == LashingTransverseDirection.Port)
            {
                alternativePort += alternativeCs * alternativeFy;
            }
            else if (lashing.TransverseDirection == LashingTransverseDirection.Starboard)
            {
                alternativeStarboard += alternativeCs * alternativeFy;
            }
        }

        /// <summary>
        /// Only port or starboard lashings add a moment, so purely longitudinal ones give no
        /// tipping. The 0.9 reduction is applied later by the caller.
        /// </summary>
        private static void AddAlternativeTippingContribution(
            LashingInputData lashing,
            double alternativeCs,
            double leverArm,
            ref double alternativeTipPort,
            ref double alternativeTipStarboard)
        {
            if (lashing.TransverseDirection == LashingTransverseDirection.Port)
            {
                alternativeTipPort += alternativeCs * leverArm;
            }
            else if (lashing.TransverseDirection == LashingTransverseDirection.Starboard)
            {
                alternativeTipStarboard += alternativeCs * leverArm;
            }
        }

        /// <summary>
        /// For example, vertical 30 with horizontal 60 is excluded, while vertical 50 with
        /// horizontal 60 stays in.
        /// </summary>
        private static bool IsExcludedFromAlternativeTipping(double verticalAngle, double horizontalAngle)
        {
            return verticalAngle < TippingExclusionVerticalLimit && horizontalAngle > TippingExclusionHorizontalLimit;
        }

        /// <summary>
        /// True only for lashings that stay in alternative tipping yet lean more than 45 degrees
        /// horizontally with a positive lever arm, such as vertical 50 with horizontal 60.
        /// </summary>
        private static bool IsHighBetaAlternativeTippingIncluded(
            bool excludedFromTipping,
            double horizontalAngle,
            double leverArm)
        {
            return !excludedFromTipping && horizontalAngle > TippingExclusionHorizontalLimit && leverArm > 0;
        }

        /// <summary>
        /// Direction enums become labels from the reference choices, with a dash when a value is
        /// not listed. Booleans become Yes or No for display.
        /// </summary>
        private LashingCalculationRow CreateCalculationRow(
            LashingInputData lashing,
            double adjustedAngle,
            double leverArm,
            double advancedFactor,
            double advancedCs,
            double alternativeFx,
            double alternativeFy,
            double alternativeCs,
            bool excludedFromTipping,
            bool highBetaIncluded)
        {
            return new LashingCalculationRow
            {
                Number = lashing.Number,
                MaxSecuringLoad = lashing.MaxSecuringLoad,
                VerticalAngle = lashing.VerticalAngle,
                HorizontalAngle = lashing.HorizontalAngle,
                HorizontalDistance = lashing.HorizontalDistance,
                AdjustedAngle = adjustedAngle,
                LeverArm = leverArm,
                TransverseDirection = GetChoiceLabel(
                    _referenceData.TransverseDirections,
                    (int)lashing.TransverseDirection,
                    "-"),
                LongitudinalDirection = GetChoiceLabel(
                    _referenceData.LongitudinalDirections,
                    (int)lashing.LongitudinalDirection,
                    "-"),
                AdvancedFactor = advancedFactor,
                AdvancedCs = advancedCs,
                AlternativeFx = alternativeFx,
                AlternativeFy = alternativeFy,
                AlternativeCs = alternativeCs,
                ExcludedFromTipping = excludedFromTipping ? "Yes" : "No",
                HighBeta = highBetaIncluded ? "Yes" : "No"
            };
        }

        /// <summary>
        /// Returns six rows in a fixed order. The alternative tipping values are already reduced by
        /// 0.9, so they match what the capacities use.
        /// </summary>
        private static IReadOnlyList<CapacityBreakdownRow> CreateCapacityBreakdowns(
            double advancedForward,
            double advancedAft,
            double advancedPort,
            double advancedStarboard,
            double advancedTipPort,
            double advancedTipStarboard,
            double alternativeForward,
            double alternativeAft,
            double alternativePort,
            double alternativeStarboard,
            double alternativeTipPort,
            double alternativeTipStarboard)
        {
            return new[]
            {
                CreateCapacityBreakdown("Forward sliding contribution", advancedForward, alternativeForward),
                CreateCapacityBreakdown("Aft sliding contribution", advancedAft, alternativeAft),
                CreateCapacityBreakdown("Port transverse contribution", advancedPort, alternativePort),
                CreateCapacityBreakdown("Starboard transverse contribution", advancedStarboard, alternativeStarboard),
                CreateCapacityBreakdown("Port tipping contribution", advancedTipPort, AlternativeTippingReduction * alternativeTipPort),
                CreateCapacityBreakdown("Starboard tipping contribution", advancedTipStarboard, AlternativeTippingReduction * alternativeTipStarboard)
            };
        }

        private static CapacityBreakdownRow CreateCapacityBreakdown(string label, double advanced, double alternative)
        {
            return new CapacityBreakdownRow
            {
                Label = label,
                Advanced = advanced,
                Alternative = alternative
            };
        }

        /// <summary>
        /// A capacity equal to the requirement counts as OK.
        /// </summary>
        private static string GetStatus(double required, double actual)
        {
            return actual >= required ? "OK" : "Not OK";
        }

        /// <summary>
        /// The transverse direction wins. A lashing marked port or starboard resolves to that side
        /// even when it also has a longitudinal direction, and the longitudinal direction is
        /// consulted only when neither side is set.
        /// </summary>
        private static LashingAdvancedDirection ResolveAdvancedDirection(
            LashingTransverseDirection transverseDirection,
            LashingLongitudinalDirection longitudinalDirection)
        {
            if (transverseDirection == LashingTransverseDirection.Port)
            {
                return LashingAdvancedDirection.Port;
            }

            if (transverseDirection == LashingTransverseDirection.Starboard)
            {
                return LashingAdvancedDirection.Starboard;
            }

            switch (longitudinalDirection)
            {
                case LashingLongitudinalDirection.Forward:
                    return LashingAdvancedDirection.Forward;
                case LashingLongitudinalDirection.Aft:
                    return LashingAdvancedDirection.Aft;
                default:
                    return LashingAdvancedDirection.None;
            }
        }

        /// <summary>
        /// A linear search returns the first choice whose value matches, or the fallback when none
        /// does.
        /// </summary>
        private static string GetChoiceLabel(IReadOnlyList<LashingChoice> choices, int value, string fallback)
        {
            for (var index = 0; index < choices.Count; index++)
            {
                if (choices[index].Value == value)
                {
                    return choices[index].Label;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Computes atan(tan vertical / cos horizontal). With vertical 30 and horizontal 60: tan 30
        /// ≈ 0.577, cos 60 = 0.5, atan(1.155) ≈ 49.1 degrees. At horizontal 0 the result equals the
        /// vertical angle.
        /// </summary>
        private static double CalculateAdjustedAngle(double verticalAngle, double horizontalAngle)
        {
            var numerator = Math.Tan(MathUtils.AngleToRadians(verticalAngle));
            var denominator = Math.Cos(MathUtils.AngleToRadians(horizontalAngle));
            return MathUtils.RadiansToAngle(Math.Atan(numerator / denominator));
        }

        /// <summary>
        /// Any ratio below 4 stops the calculation, including the 0 that Calculate uses for
        /// non-positive GM.
        /// </summary>
        private static bool IsNotValidGm(double beamOverGm)
        {
            return beamOverGm < 4;
        }

        /// <summary>
        /// Returns the list position of the first match, not its value, so it can index the
        /// acceleration tables; 0 when nothing matches.
        /// </summary>
        private static int GetSelectedIndex(IReadOnlyList<LashingChoice> choices, int selectedValue)
        {
            for (var index = 0; index < choices.Count; index++)
            {
                if (choices[index].Value == selectedValue)
                {
                    return index;
                }
            }

            return 0;
        }

        /// <summary>
        /// Per-call carrier for the correction factor, B/GM, the three selected accelerations and
        /// the display rows.
        /// </summary>
        private sealed class AccelerationCalculation
        {
            public double SpeedLengthCorrection { get; set; }

            public double BeamOverGm { get; set; }

            public double TransverseAcceleration { get; set; }

            public double VerticalAcceleration { get; set; }

            public double LongitudinalAcceleration { get; set; }

            public IReadOnlyList<AccelerationTableRow> TransverseRows { get; set; } = Array.Empty<AccelerationTableRow>();

            public IReadOnlyList<AccelerationTableRow> VerticalRows { get; set; } = Array.Empty<AccelerationTableRow>();
        }

        /// <summary>
        /// Per-call carrier of the weight and of the loads the capacities are checked against.
        /// </summary>
        private sealed class ForceCalculation
        {
            public double WeightForce { get; set; }

            public double TransverseForce { get; set; }

            public double LongitudinalForce { get; set; }

            public double TippingMoment { get; set; }
        }

        /// <summary>
        /// The defaults of 0 double as the result for an empty lashing list.
        /// </summary>
        private sealed class AngleSummary
        {
            public double MinimumAngle { get; set; }

            public double MaximumAngle { get; set; }
        }

        /// <summary>
        /// Holds the selected-method capacities plus the rows and lashing number lists that feed
        /// the snapshot and the messages.
        /// </summary>
        private sealed class LashingAggregation
        {
            public double TransverseCapacityPort { get; set; }

            public double TransverseCapacityStarboard { get; set; }

            public double LongitudinalCapacityForward { get; set; }

            public double LongitudinalCapacityAft { get; set; }

            public double TippingCapacityPort { get; set; }

            public double TippingCapacityStarboard { get; set; }

            public IReadOnlyList<LashingCalculationRow> CalculationRows { get; set; } = Array.Empty<LashingCalculationRow>();

            public IReadOnlyList<CapacityBreakdownRow> CapacityBreakdowns { get; set; } = Array.Empty<CapacityBreakdownRow>();

            public IReadOnlyList<int> ExcludedLashings { get; set; } = Array.Empty<int>();

            public IReadOnlyList<int> HighBetaLashings { get; set; } = Array.Empty<int>();
        }
    }
}

/*
 * Generates chain lines inside tower block definitions for a cargo lashing workflow. Execute reads
 * the two requested chain quantities from workflow state and checks them against the supported
 * set. It then either strips chains generated earlier or rebuilds them, once for each distinct
 * definition among the selected tower instances. For each definition it finds the aft and fwd
 * frames by object name, the HEB objects and the lashing-point blocks by their source tag, fixes a
 * deck level, and lays a grid of sixteen deck ring points beyond each frame. The static quantity
 * tables expand into top-key/ring-name pairs, each of which must resolve to a non-zero line. The
 * result is written by rewriting the whole definition through ModifyGeometry, and the first
 * failing definition ends the run while definitions already rewritten keep their new geometry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using LanriLor.Constants;
using LanriLor.Models.Layer;
using LanriLor.Utilities;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LanriLor.Workflows.Lashing.Steps
{
    /// <summary>
    /// Inserts sliding and tipping chains into each selected tower block definition.
    /// Top lashing points come from the tower's lashing point blocks and the bottom chain ends
    /// come from D-ring points created on the tower deck.
    /// </summary>
    internal sealed class TowerSectionInsertChainsStep : ICargoLashingWorkflowStep
    {
        /// <summary>
        /// These side tags prefix both the lashing point keys (aft:...) and the deck ring names
        /// (aft_01). A lashing point takes the tag of whichever frame centre is nearer, so top keys
        /// and ring names only meet when both use these exact strings.
        /// </summary>
        private const string SideAft = "aft";
        private const string SideFwd = "fwd";
        /// <summary>
        /// LashingBlockNamePrefix is matched case-insensitively against block instance names.
        /// LashingPointNamePrefix builds the point names searched inside those blocks and the top
        /// names used in the quantity tables.
        /// </summary>
        private const string LashingPointNamePrefix = "LashingPoint_";
        private const string LashingBlockNamePrefix = "LashingBlock_LashingPoint_";
        /// <summary>
        /// These are the two point names looked up inside every lashing block. A block yields
        /// points only when both are found, and each point gets the block's letter suffix appended:
        /// LashingPoint_1 with suffix a gives LashingPoint_1a.
        /// </summary>
        private const string LashingPoint1Name = $"{LashingPointNamePrefix}1";
        private const string LashingPoint2Name = $"{LashingPointNamePrefix}2";
        /// <summary>
        /// Deck ring grid offsets in model units. The inner line sits 500 beyond the outer X face
        /// of the merged frame/HEB box and the outer line a further 1000 out, while rows step in
        /// multiples of 250 in Y. Example for a fwd box with Max.X 10000: inner X 10500, outer X
        /// 11500.
        /// </summary>
        private const double DeckRingInnerLineOffsetFromGeometry = 500.0;
        private const double DeckRingPointStepSpacing = 250.0;
        private const double DeckRingOuterLineExtraOffset = 1000.0;
        /// <summary>
        /// This is the largest allowed difference between the aft and fwd HEB bottom Z values
        /// before the deck level is rejected as inconsistent.
        /// </summary>
        private const double HebDeckLevelTolerance = 1e-3;
        /// <summary>
        /// When true, every lashing point and deck ring point is also written into the definition
        /// as a point plus a text dot. These carry the chain source key, so the next clear or
        /// insert removes them again.
        /// </summary>
        private static readonly bool ShowDebugPoints = false;
        /// <summary>
        /// Distance added to the X, Y and Z of a debug point to place its label dot.
        /// </summary>
        private const double DebugPointLabelOffset = 15.0;

        // Each quantity followed by its sliding deck ring numbers in table order: [0], [2,14,13],
        // [4,14,10,13,9], [6,10,6,9,5,14,13], [8,6,2,14,10,5,1,13,9]
        // A quantity of 0 clears generated chain geometry instead of failing.
        private static readonly IReadOnlyList<int> SupportedChainQuantities = new[] { 0, 2, 4, 6, 8 };
        /// <summary>
        /// Row multipliers for the deck ring grid. With 250 spacing they give Y offsets of 1250,
        /// 1500, 1750 and 2000 from the box centre, and each row produces four rings, so every side
        /// has rings 01 to 16.
        /// </summary>
        private static readonly double[] DeckRingSteps = { 5.0, 6.0, 7.0, 8.0 };

        /// <summary>
        /// Sliding chains per requested quantity. Each entry pairs a top lashing point name with a
        /// deck ring number and is applied once for aft and once for fwd, so quantity q yields 2q
        /// chains. Every ring number used here (1, 2, 5, 6, 9, 10, 13, 14) lies on the outer line
        /// of the grid, odd numbers at +Y and even numbers at -Y.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, IReadOnlyList<ChainEndpointSpec>> SlidingEndpointConfig =
            new Dictionary<int, IReadOnlyList<ChainEndpointSpec>>
            {
                [0] = Array.Empty<ChainEndpointSpec>(),
                [2] = new[]
                {
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1a", 14),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1b", 13)
                },
                [4] = new[]
                {
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1a", 14),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2a", 10),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1b", 13),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2b", 9)
                },
                [6] = new[]
                {
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1a", 10),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2a", 6),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1b", 9),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2b", 5),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2c", 14),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2d", 13)
                },
                [8] = new[]
                {
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1a", 6),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2a", 2),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1c", 14),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2c", 10),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1b", 5),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2b", 1),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1d", 13),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2d", 9)
                }
            };

        /// <summary>
        /// Tipping B-line entries all use rings 16, 12, 8 and 4, which lie on the inner line at -Y.
        /// Quantity q lists q/2 entries, and this line is applied on both sides next to the A-line,
        /// so tipping quantity q yields 2q chains. For quantities 6 and 8 the same top point 2b
        /// feeds two rings.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, IReadOnlyList<ChainEndpointSpec>> TippingBLineConfig =
            new Dictionary<int, IReadOnlyList<ChainEndpointSpec>>
            {
                [0] = Array.Empty<ChainEndpointSpec>(),
                [2] = new[] { new ChainEndpointSpec($"{LashingPointNamePrefix}2b", 16) },
                [4] = new[]
                {
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2b", 16),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1b", 12)
                },
                [6] = new[]
                {
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2b", 16),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2b", 12),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1b", 8)
                },
                [8] = new[]
                {
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2b", 16),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2b", 12),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1b", 8),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1b", 4)
                }
            };

        /// <summary>
        /// The A-line counterpart of the B-line: top points with suffix a go to rings 15, 11, 7 and
        /// 3 on the inner line at +Y, again with q/2 entries per quantity.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, IReadOnlyList<ChainEndpointSpec>> TippingALineConfig =
            new Dictionary<int, IReadOnlyList<ChainEndpointSpec>>
            {
                [0] = Array.Empty<ChainEndpointSpec>(),
                [2] = new[] { new ChainEndpointSpec($"{LashingPointNamePrefix}2a", 15) },
                [4] = new[]
                {
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2a", 15),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1a", 11)
                },
                [6] = new[]
                {
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2a", 15),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2a", 11),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1a", 7)
                },
                [8] = new[]
                {
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2a", 15),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}2a", 11),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1a", 7),
                    new ChainEndpointSpec($"{LashingPointNamePrefix}1a", 3)
                }
            };

        public string Name => "InsertChainsStep";

        /// <summary>
        /// Both quantities must be in SupportedChainQuantities, and only when both are 0 does the
        /// step strip chains. If just one is 0, the insert path still runs and that table
        /// contributes no pairs. Example: sliding 4 and tipping 2 insert 8 sliding and 4 tipping
        /// chains, 12 per definition.
        /// </summary>
        public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
        {
            RhinoDoc doc = context?.Doc;
            if (doc is null)
            {
                return CargoLashingStepResult.Fail("Document is not available.");
            }

            // Only instances that the context validates and StepHelperUtils classifies as tower
            // sections take part. An empty result fails before any quantity is read.
            List<InstanceObject> selectedTowerSections = ResolveTowerInstances(context);
            if (selectedTowerSections.Count == 0)
            {
                return CargoLashingStepResult.Fail("No tower section instances were selected for chain insertion.");
            }

            // A key absent from workflow state reads as 0, so with neither key set the step takes
            // the clear path.
            int slidingChainQuantity = ResolveChainQuantity(context, "SelectedChainQuantityX");
            int tippingChainQuantity = ResolveChainQuantity(context, "SelectedChainQuantityI");
            if (!SupportedChainQuantities.Contains(slidingChainQuantity))
            {
                return CargoLashingStepResult.Fail(
                    $"Sliding chain quantity '{slidingChainQuantity}' is invalid.");
            }

            if (!SupportedChainQuantities.Contains(tippingChainQuantity))
            {
                return CargoLashingStepResult.Fail(
                    $"Tipping chain quantity '{tippingChainQuantity}' is invalid.");
            }

            // Both branches return the same tuple shape so the success handling below is shared;
            // the clear path always reports 0 chains.
            bool clearChains = slidingChainQuantity == 0 && tippingChainQuantity == 0;
            (bool success, string error, int appliedDefinitions, int totalChains) = clearChains
                ? ClearChainsOnTowerDefinitions(doc, selectedTowerSections)
                : ApplyChainsOnTowerDefinitions(
                    doc,
                    selectedTowerSections,
                    context.LayerContext,
                    slidingChainQuantity,
                    tippingChainQuantity);
            if (!success)
            {
                return CargoLashingStepResult.Fail(error);
            }

            return clearChains
                ? CargoLashingStepResult.Ok($"Cleared chain object(s) on {appliedDefinitions} tower definition(s).")
                : CargoLashingStepResult.Ok($"Inserted {totalChains} chain(s) on {appliedDefinitions} tower definition(s).");
        }

        private static List<InstanceObject> ResolveTowerInstances(CargoLashingWorkflowContext context)
        {
            return context.ValidateTargetInstances()
                .Where(item => StepHelperUtils.IsTowerSection(context.Doc, item))
                .ToList();
        }

        /// <summary>
        /// Returns the stored integer for the key, or 0 when TryGetState finds nothing.
        /// </summary>
        private static int ResolveChainQuantity(CargoLashingWorkflowContext context, string key )
        {
            if (!context.TryGetState(key, out int value))
            {
                return 0;
            }

            return value;
        }

        /// <summary>
        /// Each instance definition is processed once, keyed by its index, so several instances of
        /// the same block share one rewrite and count once in appliedDefinitions. Instances without
        /// a definition are skipped. The first failing definition ends the loop with zero counts,
        /// while definitions rewritten earlier stay modified.
        /// </summary>
        private static (bool success, string error, int appliedDefinitions, int totalChains) ApplyChainsOnTowerDefinitions(
            RhinoDoc doc,
            IReadOnlyList<InstanceObject> towers,
            LashingContext lashingContext,
            int slidingChainQuantity,
            int tippingChainQuantity)
        {
            var processedDefinitions = new HashSet<int>();
            int totalChains = 0;
            int appliedDefinitions = 0;

            foreach (InstanceObject tower in towers)
            {
                InstanceDefinition towerDefinition = tower.InstanceDefinition;
                // HashSet.Add returns false for an index already seen, which is what skips repeat
                // definitions.
                if (towerDefinition is null || !processedDefinitions.Add(towerDefinition.Index))
                {
                    continue;
                }

                (bool success, string error, int addedChainCount) = UpsertChainsOnDefinition(
                    doc,
                    towerDefinition,
                    lashingContext,
                    slidingChainQuantity,
                    tippingChainQuantity);
                if (!success)
                {
                    return (false, $"Tower definition '{towerDefinition.Name}': {error}", 0, 0);
                }

                appliedDefinitions++;
                totalChains += addedChainCount;
            }

            return (true, null, appliedDefinitions, totalChains);
        }

        /// <summary>
        /// Uses the same de-duplication as the insert path but rewrites each definition with no
        /// additions. That drops every object tagged as a chain, debug points included, and keeps
        /// everything else.
        /// </summary>
        private static (bool success, string error, int appliedDefinitions, int totalChains) ClearChainsOnTowerDefinitions(
            RhinoDoc doc,
            IReadOnlyList<InstanceObject> towers)
        {
            var processedDefinitions = new HashSet<int>();
            int appliedDefinitions = 0;

            foreach (InstanceObject tower in towers)
            {
                InstanceDefinition towerDefinition = tower.InstanceDefinition;
                if (towerDefinition is null || !processedDefinitions.Add(towerDefinition.Index))
                {
                    continue;
                }

                bool success = TryReplaceDefinitionGeometry(
                    doc,
                    towerDefinition,
                    Array.Empty<DefinitionObjectData>(),
                    out string error);
                if (!success)
                {
                    return (false, $"Tower definition '{towerDefinition.Name}': {error}", 0, 0);
                }

                appliedDefinitions++;
            }

            return (true, null, appliedDefinitions, 0);
        }

        /// <summary>
        /// Works in a fixed order: frames first, because the lashing point sides, HEB assignment
        /// and ring grid all need the frame boxes; then deck level, ring grid, pair resolution and
        /// the rewrite. Each check fails the whole definition rather than writing a partial set.
        /// The returned count is the number of chains written, not counting debug objects.
        /// </summary>
        private static (bool success, string error, int addedChainCount) UpsertChainsOnDefinition(
            RhinoDoc doc,
            InstanceDefinition towerDefinition,
            LashingContext lashingLayerContext, int slidingChainQuantity,
            int tippingChainQuantity)
        {
            (FrameInfo frameAft, FrameInfo frameFwd) = ResolveTowerFrames(towerDefinition);
            // Both frames are required, since their centres decide the side of each lashing point
            // and HEB box and their boxes anchor the ring grid.
            if (frameAft is null || frameFwd is null)
            {
                return (false, "Could not find frame geometry of tower section!", 0);
            }

            LashingPointResolution lashingPointResolution = ResolveTowerLashingPoints(towerDefinition, frameAft.BoundingBox, frameFwd.BoundingBox);
            IReadOnlyDictionary<string, Point3d> towerLashingPoints = lashingPointResolution.Points;
            // Points is empty only when no block supplied a complete pair of named points.
            if (towerLashingPoints.Count == 0)
            {
                return (false, "Could not find tower lashing points for chains.", 0);
            }

            // The first point for a duplicated key was kept in Points, but the definition still
            // fails here, so no chains are written while any key is ambiguous.
            if (lashingPointResolution.DuplicateKeys.Count > 0)
            {
                return (false, "Duplicate tower lashing point key(s) found!", 0);
            }

            (BoundingBox? aftHebReferenceBox, BoundingBox? fwdHebReferenceBox) = ResolveHebReferenceBoxesByFrame(
                towerDefinition,
                frameAft.BoundingBox,
                frameFwd.BoundingBox);
            // The resolved deck level becomes the Z of every deck ring point. It comes from the
            // HEB bottoms when both sides have HEB, otherwise from the aft frame.
            if (!TryResolveDeckLevelZ(
                    frameAft,
                    aftHebReferenceBox,
                    fwdHebReferenceBox,
                    out double deckLevelZ,
                    out string deckLevelError))
            {
                return (false, deckLevelError, 0);
            }

            // An empty dictionary means both merged boxes were invalid. If only one side is
            // invalid, its rings are simply absent, and the pair check below reports them as
            // missing.
            IReadOnlyDictionary<string, Point3d> deckRingPoints = BuildDeckRingPoints(
                frameAft,
                frameFwd,
                deckLevelZ, aftHebReferenceBox, fwdHebReferenceBox);
            if (deckRingPoints.Count == 0)
            {
                return (false, "Could not compute floor chain points.", 0);
            }

            IReadOnlyList<LashingPairConfig> chainSpecs =
                BuildLashingPairConfigs(slidingChainQuantity, tippingChainQuantity);
            LashingPairResolution lashingPairResolution =
                ResolveValidLashingPairs(chainSpecs, towerLashingPoints, deckRingPoints);

            // All requested pairs must resolve: one missing point or zero-length pair fails the
            // whole definition even when other pairs are valid.
            if (lashingPairResolution.HasErrors)
            {
                return (false, BuildChainPairResolutionError(lashingPairResolution), 0);
            }

            if (lashingPairResolution.ValidPairs.Count == 0)
            {
                return (false, "No valid chain pairs were generated from tower geometry.", 0);
            }

            List<DefinitionObjectData> additions =
                BuildChainDefinitionObjects(lashingPairResolution.ValidPairs, lashingLayerContext);
            // Debug objects are appended after the chains, so the count returned below still
            // equals the number of chains.
            if (ShowDebugPoints)
            {
                AddDebugPointAnnotations(additions, towerLashingPoints, deckRingPoints);
            }

            // The rewrite keeps all non-chain objects and replaces chains from earlier runs, so
            // running the step again with new quantities does not pile up chains.
            if (!TryReplaceDefinitionGeometry(doc, towerDefinition, additions, out string error))
            {
                return (false, error, 0);
            }

            return (true, null, lashingPairResolution.ValidPairs.Count);
        }

        /// <summary>
        /// Collects frame candidates from the definition and from nested MainCargoGeometry blocks.
        /// It then takes the first FrameAft and the first FrameFwd in traversal order, ignoring
        /// case. Either result may be null.
        /// </summary>
        private static (FrameInfo frameAft, FrameInfo frameFwd) ResolveTowerFrames(
            InstanceDefinition towerDefinition)
        {
            var frames = new List<FrameInfo>();
            CollectFramesRecursive(towerDefinition, Transform.Identity, frames);

            FrameInfo frameAft = frames.FirstOrDefault(frame =>
                string.Equals(frame.Name, "FrameAft", StringComparison.OrdinalIgnoreCase));
            FrameInfo frameFwd = frames.FirstOrDefault(frame =>
                string.Equals(frame.Name, "FrameFwd", StringComparison.OrdinalIgnoreCase));
            
            return (frameAft, frameFwd);
        }

        /// <summary>
        /// An object counts as HEB only when it has geometry and its ObjectSourceKey user string
        /// equals General.InsertHebStepName exactly (ordinal, case-sensitive).
        /// </summary>
        private static bool IsHebObject(RhinoObject rhinoObject)
        {
            if (rhinoObject?.Geometry is null)
            {
                return false;
            }

            string sourceKey = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");
            return General.InsertHebStepName.Equals(sourceKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Assigns each HEB box to the nearer frame centre, with ties going to aft, and unions all
        /// boxes on a side into one box. A side that received none gets null, and a definition
        /// without HEB gives (null, null). Example: with frame centres at X 0 and X 10000, an HEB
        /// centred at X 5000 is equidistant and joins the aft box.
        /// </summary>
        private static
            (BoundingBox? aftHebReferenceBox, BoundingBox? fwdHebReferenceBox
            ) ResolveHebReferenceBoxesByFrame(
                InstanceDefinition towerDefinition,
                BoundingBox aftFrameBoundingBox,
                BoundingBox fwdFrameBoundingBox)
        {
            var hebBoxes = new List<BoundingBox>();
            CollectHebBoundingBoxesRecursive(towerDefinition, Transform.Identity, hebBoxes, new HashSet<int>());
            if (hebBoxes.Count == 0)
            {
                return (null, null);
            }

            Point3d aftFrameCenter = aftFrameBoundingBox.Center;
            Point3d fwdFrameCenter = fwdFrameBoundingBox.Center;
            BoundingBox closestToAftFrame = BoundingBox.Empty;
            BoundingBox closestToFwdFrame = BoundingBox.Empty;
            bool hasClosestToAftFrame = false;
            bool hasClosestToFwdFrame = false;

            foreach (BoundingBox hebBox in hebBoxes)
            {
                double distanceToAftFrame = hebBox.Center.DistanceTo(aftFrameCenter);
                double distanceToFwdFrame = hebBox.Center.DistanceTo(fwdFrameCenter);
                if (distanceToAftFrame <= distanceToFwdFrame)
                {
                    // A flag marks the first box on each side, which is copied directly; later
                    // boxes are merged with Union, which grows the stored struct in place.
                    if (hasClosestToAftFrame)
                    {
                        closestToAftFrame.Union(hebBox);
                    }
                    else
                    {
                        closestToAftFrame = hebBox;
                    }

                    hasClosestToAftFrame = true;
                }
                else
                {
                    if (hasClosestToFwdFrame)
                    {
                        closestToFwdFrame.Union(hebBox);
                    }
                    else
                    {
                        closestToFwdFrame = hebBox;
                    }

                    hasClosestToFwdFrame = true;
                }
            }

            BoundingBox? aftHebBox = hasClosestToAftFrame ? closestToAftFrame : null;
            BoundingBox? fwdHebBox = hasClosestToFwdFrame ? closestToFwdFrame : null;
            return (aftHebBox, fwdHebBox);
        }

        /// <summary>
        /// The HEB route is used only when both sides have a valid box. Their bottom Z values must
        /// agree within HebDeckLevelTolerance, and their mean becomes the deck level. Example:
        /// 120.0004 and 120.0 differ by 0.0004, giving 120.0002, while 120.01 and 120.0 fail. With
        /// HEB on one side only, that HEB is ignored here.
        /// </summary>
        private static bool TryResolveDeckLevelZ(
            FrameInfo aftFrame,
            BoundingBox? aftHebBoundingBox,
            BoundingBox? fwdHebBoundingBox,
            out double deckLevelZ,
            out string error)
        {
            deckLevelZ = 0.0;
            error = null;

            bool hasAftHeb = aftHebBoundingBox.HasValue && aftHebBoundingBox.Value.IsValid;
            bool hasFwdHeb = fwdHebBoundingBox.HasValue && fwdHebBoundingBox.Value.IsValid;
            if (hasAftHeb && hasFwdHeb)
            {
                double aftMinZ = aftHebBoundingBox.Value.Min.Z;
                double fwdMinZ = fwdHebBoundingBox.Value.Min.Z;
                if (!IsSameDeckLevel(aftMinZ, fwdMinZ))
                {
                    error = $"HEB bottom levels are inconsistent. Aft={aftMinZ:0.###}, Fwd={fwdMinZ:0.###}.";
                    return false;
                }

                deckLevelZ = (aftMinZ + fwdMinZ) * 0.5;
                Logger.Debug($"Valid z floor level when heb exist: {deckLevelZ}");
                return true;
            }

            // This is the fallback when either side lacks HEB. The aft frame's bottom Z is used
            // and the fwd frame is never consulted.
            if (aftFrame is not null)
            {
                if (aftFrame.BoundingBox.IsValid)
                {
                    deckLevelZ = aftFrame.BoundingBox.Min.Z;
                    Logger.Debug($"Valid z floor level of frame min z: {deckLevelZ}");
                    return true;
                }
            }

            error = "Could not resolve tower floor level for chain placement.";
            return false;
        }

        private static bool IsSameDeckLevel(double firstZ, double secondZ)
        {
            return Math.Abs(firstZ - secondZ) <= HebDeckLevelTolerance;
        }

        /// <summary>
        /// Walks the definition and every nested block, recording a box for each HEB object using
        /// the accumulated transform. Unlike frame collection, it descends into every child
        /// instance regardless of name. The visited set is copied per branch: a definition cannot
        /// recurse into itself along one path, but the same block can still appear under different
        /// siblings, each with its own transform.
        /// </summary>
        private static void CollectHebBoundingBoxesRecursive(
            InstanceDefinition definition,
            Transform definitionToRoot,
            ICollection<BoundingBox> hebBoxes,
            HashSet<int> visited)
        {
            if (definition is null || hebBoxes is null || !visited.Add(definition.Index))
            {
                return;
            }

            foreach (RhinoObject rhinoObject in definition.GetObjects() ?? Array.Empty<RhinoObject>())
            {
                if (rhinoObject is null)
                {
                    continue;
                }

                // An instance can be an HEB itself and also be descended into below. Its own box
                // and its children's boxes then overlap, and the later union per side gives the
                // same result either way.
                if (IsHebObject(rhinoObject))
                {
                    BoundingBox hebBoundingBox =
                        RhinoObjectUtils.GetWorldBoundingBox(rhinoObject, definitionToRoot);
                    if (hebBoundingBox.IsValid)
                    {
                        hebBoxes.Add(hebBoundingBox);
                    }
                }

                if (rhinoObject is InstanceObject childInstance && childInstance.InstanceDefinition is not null)
                {
                    // Transforms compose parent-first: a point in the child definition is moved by
                    // the child's InstanceXform, then by the parent's accumulated transform.
                    Transform childToRoot = definitionToRoot * childInstance.InstanceXform;
                    CollectHebBoundingBoxesRecursive(
                        childInstance.InstanceDefinition,
                        childToRoot,
                        hebBoxes,
                        new HashSet<int>(visited));
                }
            }
        }

        /// <summary>
        /// Keys each collected point as side:name, for example aft:LashingPoint_1a, where the side
        /// is the nearer frame centre with ties going to aft. Keys compare case-insensitively. The
        /// first point for a key wins, and later ones are listed in DuplicateKeys and logged as
        /// warnings.
        /// </summary>
        private static LashingPointResolution ResolveTowerLashingPoints(
            InstanceDefinition towerDefinition,
            BoundingBox aftFrameBoundingBox,
            BoundingBox fwdFrameBoundingBox)
        {
            var lashingPoints = new List<NamedPoint>();
            CollectTowerLashingPoints(towerDefinition, lashingPoints);
            Logger.Debug($"Total lashing points for tower: {lashingPoints.Count}.");

            // An empty resolution rather than null lets the caller report missing lashing points
            // with its own message.
            if (lashingPoints.Count == 0)
            {
                return new LashingPointResolution(
                    new Dictionary<string, Point3d>(StringComparer.OrdinalIgnoreCase),
                    Array.Empty<string>());
            }

            var resolvedPoints = new Dictionary<string, Point3d>(StringComparer.OrdinalIgnoreCase);
            var duplicateKeys = new List<string>();
            Point3d aftFrameCenter = aftFrameBoundingBox.Center;
            Point3d fwdFrameCenter = fwdFrameBoundingBox.Center;
            foreach (NamedPoint lashingPoint in lashingPoints)
            {
                double distanceToAftFrame = lashingPoint.Point.DistanceTo(aftFrameCenter);
                double distanceToFwdFrame = lashingPoint.Point.DistanceTo(fwdFrameCenter);
                string sideName = distanceToAftFrame <= distanceToFwdFrame ? SideAft : SideFwd;
                string pointKey = BuildTowerLashingPointKey(sideName, lashingPoint.Name);
                Logger.Debug($"Key name {pointKey}, value {lashingPoint.Point}");

                if (resolvedPoints.ContainsKey(pointKey))
                {
                    duplicateKeys.Add(pointKey);
                    Logger.Warn($"Duplicate tower lashing point key '{pointKey}' was found.", true);
                    continue;
                }

                resolvedPoints.Add(pointKey, lashingPoint.Point);
            }

            return new LashingPointResolution(resolvedPoints, duplicateKeys);
        }

        /// <summary>
        /// Only objects placed directly in the tower definition are inspected, so lashing blocks
        /// nested deeper are not found. A qualifying block must carry the lashing-point source key
        /// and a name of the form LashingBlock_LashingPoint_ followed by one letter. It contributes
        /// both of its points or none.
        /// </summary>
        private static void CollectTowerLashingPoints(
            InstanceDefinition towerDefinition,
            ICollection<NamedPoint> collector)
        {
            // Tower lashing points come from the tower's own LashingPoint_1 and LashingPoint_2 pairs.
            foreach (RhinoObject rhinoObject in towerDefinition?.GetObjects() ?? Array.Empty<RhinoObject>())
            {
                if (rhinoObject is not InstanceObject childInstance || !IsLashingBlockObject(childInstance))
                {
                    continue;
                }
                // The attribute name is preferred; the object's Name is used only when the
                // attribute name is null.
                string blockObjectName = childInstance.Attributes?.Name ?? childInstance.Name;
                if (!TryParseLashingBlockSuffix(blockObjectName, out string blockSuffix))
                {
                    continue;
                }

                // Both lookups run against the same block, so points 1 and 2 of a pair always
                // share that block's suffix and transform.
                if (TryResolveLashingPointFromBlockInstance(
                        childInstance,
                        LashingPoint1Name,
                        out Point3d lashingPoint1)
                    && TryResolveLashingPointFromBlockInstance(
                        childInstance,
                        LashingPoint2Name,
                        out Point3d lashingPoint2))
                {
                    collector.Add(new NamedPoint($"{LashingPoint1Name}{blockSuffix}", lashingPoint1));
                    collector.Add(new NamedPoint($"{LashingPoint2Name}{blockSuffix}", lashingPoint2));
                }
            }
        }

         /// <summary>
         /// Applies the same tag test as for HEB objects, but with the lashing-point step name and
         /// only to block instances; geometry is not checked.
         /// </summary>
         private static bool IsLashingBlockObject(RhinoObject rhinoObject)
        {
            if (rhinoObject is not InstanceObject)
            {
                return false;
            }

            string sourceKey = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");
            return General.CreateLashingPointsStepName.Equals(sourceKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// The search starts in the block's own definition with the block's InstanceXform, so the
        /// found point is expressed in the tower definition's coordinates. On failure the point is
        /// Point3d.Unset.
        /// </summary>
        private static bool TryResolveLashingPointFromBlockInstance(
            InstanceObject lashingBlockInstance,
            string expectedPointName,
            out Point3d point)
        {
            point = Point3d.Unset;
            if (lashingBlockInstance?.InstanceDefinition is null)
            {
                return false;
            }

            return TryFindPointRecursive(
                lashingBlockInstance.InstanceDefinition,
                lashingBlockInstance.InstanceXform,
                expectedPointName,
                out point,
                new HashSet<int>());
        }

        /// <summary>
        /// Searches depth-first in object order. At each object a matching named point is checked
        /// before descending into that object when it is a block, so the first match in that order
        /// wins. Names compare case-insensitively against the attribute name, else the object name.
        /// The point is returned already transformed, and it stays Unset when nothing matches.
        /// </summary>
        private static bool TryFindPointRecursive(
            InstanceDefinition definition,
            Transform definitionToRoot,
            string expectedPointName,
            out Point3d point,
            HashSet<int> visited)
        {
            point = Point3d.Unset;
            if (definition is null || !visited.Add(definition.Index))
            {
                return false;
            }

            foreach (RhinoObject nestedObject in definition.GetObjects() ?? Array.Empty<RhinoObject>())
            {
                if (nestedObject?.Geometry is Point pointGeometry)
                {
                    string objectName = nestedObject.Attributes?.Name ?? nestedObject.Name ?? string.Empty;
                    if (expectedPointName.Equals(objectName, StringComparison.OrdinalIgnoreCase))
                    {
                        point = pointGeometry.Location;
                        point.Transform(definitionToRoot);
                        return true;
                    }
                }

                if (nestedObject is InstanceObject nestedInstance && nestedInstance.InstanceDefinition is not null)
                {
                    Transform nestedToRoot = definitionToRoot * nestedInstance.InstanceXform;
                    if (TryFindPointRecursive(
                            nestedInstance.InstanceDefinition,
                            nestedToRoot,
                            expectedPointName,
                            out point,
                            new HashSet<int>(visited)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Result of lashing point collection: the keyed points plus every key seen more than once,
        /// with null arguments replaced by empty collections.
        /// </summary>
        private sealed class LashingPointResolution
        {
            public LashingPointResolution(
                Dictionary<string, Point3d> points,
                IReadOnlyList<string> duplicateKeys)
            {
                Points = points ?? new Dictionary<string, Point3d>(StringComparer.OrdinalIgnoreCase);
                DuplicateKeys = duplicateKeys ?? Array.Empty<string>();
            }

            public Dictionary<string, Point3d> Points { get; }

            public IReadOnlyList<string> DuplicateKeys { get; }
        }

        /// <summary>
        /// Accepts names that, after trimming, start with LashingBlock_LashingPoint_ in any case
        /// and end in a single-letter token after the last underscore; the letter is lower-cased.
        /// Example: LashingBlock_LashingPoint_C gives c, while LashingBlock_LashingPoint_12 and
        /// LashingBlock_LashingPoint_ab are rejected.
        /// </summary>
        private static bool TryParseLashingBlockSuffix(string blockObjectName, out string suffix)
        {
            suffix = null;
            if (string.IsNullOrWhiteSpace(blockObjectName))
            {
                return false;
            }

            string normalizedName = blockObjectName.Trim();
            if (!normalizedName.StartsWith(LashingBlockNamePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // RemoveEmptyEntries drops the empty tokens left by doubled or trailing underscores. A
            // name ending in an underscore is therefore judged by the token before it, so
            // LashingBlock_LashingPoint_ alone ends in LashingPoint and fails.
            string[] nameTokens = normalizedName.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (nameTokens.Length == 0)
            {
                return false;
            }

            string suffixToken = nameTokens[nameTokens.Length - 1];
            if (suffixToken.Length != 1 || !char.IsLetter(suffixToken[0]))
            {
                return false;
            }

            suffix = char.ToLowerInvariant(suffixToken[0]).ToString();
            return true;
        }

        /// <summary>
        /// Builds the rings for both sides into one case-insensitive dictionary keyed like aft_01
        /// or fwd_16. Each side's grid is laid against its frame box enlarged by that side's HEB
        /// box, so HEB extending past the frame pushes the rings outward.
        /// </summary>
        private static Dictionary<string, Point3d> BuildDeckRingPoints(
            FrameInfo frameAftInfo,
            FrameInfo frameFwdInfo,
            double dringZLevel,
            BoundingBox? aftHebReferenceBox,
            BoundingBox? fwdHebReferenceBox)
        {
            var result = new Dictionary<string, Point3d>(StringComparer.OrdinalIgnoreCase);
            BoundingBox aftReferenceBoundingBox = MergeFrameAndHebBoundingBox(
                frameAftInfo.BoundingBox,
                aftHebReferenceBox);
            BoundingBox fwdReferenceBoundingBox = MergeFrameAndHebBoundingBox(
                frameFwdInfo.BoundingBox,
                fwdHebReferenceBox);

            IEnumerable<NamedPoint> aftPoints = BuildDRingPointsForFrame(aftReferenceBoundingBox, SideAft, dringZLevel);
            foreach (NamedPoint point in aftPoints)
            {
                result[point.Name] = point.Point;
            }

            IEnumerable<NamedPoint> fwdPoints = BuildDRingPointsForFrame(fwdReferenceBoundingBox, SideFwd, dringZLevel);
            foreach (NamedPoint point in fwdPoints)
            {
                result[point.Name] = point.Point;
            }

            return result;
        }

        /// <summary>
        /// An invalid frame box is returned unchanged, which later yields no rings for that side. A
        /// missing or invalid HEB box leaves the frame box as it is.
        /// </summary>
        private static BoundingBox MergeFrameAndHebBoundingBox(
            BoundingBox frameBoundingBox,
            BoundingBox? hebBoundingBox)
        {
            if (!frameBoundingBox.IsValid)
            {
                return frameBoundingBox;
            }

            BoundingBox mergedBoundingBox = frameBoundingBox;
            if (hebBoundingBox.HasValue && hebBoundingBox.Value.IsValid)
            {
                mergedBoundingBox.Union(hebBoundingBox.Value);
            }

            return mergedBoundingBox;
        }

        /// <summary>
        /// Lays 16 points per side at deck Z: two X lines beyond the outer face (Max.X for fwd,
        /// Min.X otherwise) and four Y rows mirrored about the box centre. Per row the order is
        /// outer +Y, outer -Y, inner +Y, inner -Y, so rings 1, 5, 9, 13 are outer +Y and 4, 8, 12,
        /// 16 inner -Y. Example: fwd with Max.X 10000 and centre Y 0 puts fwd_14 at (11500, -2000).
        /// </summary>
        private static IReadOnlyList<NamedPoint> BuildDRingPointsForFrame(
            BoundingBox frameBBox,
            string framePrefix,
            double deckLevelZ)
        {
            if (!frameBBox.IsValid)
            {
                return Array.Empty<NamedPoint>();
            }

            double xMin = frameBBox.Min.X;
            double xMax = frameBBox.Max.X;
            double centerY = frameBBox.Center.Y;
            // Only the exact string fwd selects the positive X direction; any other prefix builds
            // toward negative X. Aft example with Min.X 0: inner X -500, outer X -1500.
            double xSign = string.Equals(framePrefix, SideFwd) ? 1.0 : -1.0;
            double innerLineX = (xSign > 0.0 ? xMax : xMin) + (xSign * DeckRingInnerLineOffsetFromGeometry);
            double outerLineX = innerLineX + (xSign * DeckRingOuterLineExtraOffset);

            var result = new List<NamedPoint>(16);
            int index = 1;
            foreach (double step in DeckRingSteps)
            {
                double yOffset = step * DeckRingPointStepSpacing;

                AddDRingPoint(new Point3d(outerLineX, centerY + yOffset, deckLevelZ), index++);
                AddDRingPoint(new Point3d(outerLineX, centerY - yOffset, deckLevelZ), index++);
                AddDRingPoint(new Point3d(innerLineX, centerY + yOffset, deckLevelZ), index++);
                AddDRingPoint(new Point3d(innerLineX, centerY - yOffset, deckLevelZ), index++);

                // The two-digit label matches BuildDeckRingPointName, so index 3 gives aft_03. The
                // parameter hides the loop counter, so the value passed in, taken before the
                // increment, is the one used.
                void AddDRingPoint(Point3d point, int index)
                {
                    var namedPoint = new NamedPoint($"{framePrefix}_{index:00}", point);
                    result.Add(namedPoint);
                    Logger.Debug($"d-ring {namedPoint.Name}: {point.X:0.###}, {point.Y:0.###}, {point.Z:0.###}");
                }
            }

            return result;
        }

        /// <summary>
        /// Pairs come out as sliding aft, sliding fwd, then tipping aft B, aft A, fwd A, fwd B. The
        /// chain objects are written to the definition in this same order.
        /// </summary>
        private static IReadOnlyList<LashingPairConfig> BuildLashingPairConfigs(
            int slidingChainQuantity,
            int tippingChainQuantity)
        {
            var pairConfigs = new List<LashingPairConfig>();
            AddSlidingPairConfigsForBothSides(pairConfigs, SlidingEndpointConfig, slidingChainQuantity);
            AddTippingPairConfigsForTowerSides(pairConfigs, tippingChainQuantity);
            return pairConfigs;
        }

        private static void AddSlidingPairConfigsForBothSides(
            ICollection<LashingPairConfig> pairConfigs,
            IReadOnlyDictionary<int, IReadOnlyList<ChainEndpointSpec>> endpointSpecsByQuantity,
            int quantity)
        {
            // An unknown quantity adds nothing; Execute has already limited quantities to the
            // table keys.
            if (pairConfigs is null || endpointSpecsByQuantity is null
                || !endpointSpecsByQuantity.TryGetValue(quantity, out IReadOnlyList<ChainEndpointSpec> endpointSpecs))
            {
                return;
            }

            AddPairConfigsForTowerSide(pairConfigs, SideAft, endpointSpecs);
            AddPairConfigsForTowerSide(pairConfigs, SideFwd, endpointSpecs);
        }

        private static void AddTippingPairConfigsForTowerSides(
            ICollection<LashingPairConfig> pairConfigs,
            int quantity)
        {
            if (pairConfigs is null)
            {
                return;
            }

            // TryGetValue leaves the list null for an unknown quantity, and
            // AddPairConfigsForTowerSide treats that as empty.
            TippingBLineConfig.TryGetValue(quantity, out IReadOnlyList<ChainEndpointSpec> bLineSpecs);
            TippingALineConfig.TryGetValue(quantity, out IReadOnlyList<ChainEndpointSpec> aLineSpecs);

            // Aft takes B before A and fwd takes A before B. Both sides use the same specs; only
            // the side prefix of the keys differs.
            AddPairConfigsForTowerSide(pairConfigs, SideAft, bLineSpecs);
            AddPairConfigsForTowerSide(pairConfigs, SideAft, aLineSpecs);
            AddPairConfigsForTowerSide(pairConfigs, SideFwd, aLineSpecs);
            AddPairConfigsForTowerSide(pairConfigs, SideFwd, bLineSpecs);
        }

        private static void AddPairConfigsForTowerSide(
            ICollection<LashingPairConfig> pairConfigs,
            string sideName,
            IEnumerable<ChainEndpointSpec> endpointSpecs)
        {
            if (pairConfigs is null || string.IsNullOrWhiteSpace(sideName))
            {
                return;
            }

            foreach (ChainEndpointSpec endpointSpec in endpointSpecs ?? Array.Empty<ChainEndpointSpec>())
            {
                pairConfigs.Add(CreateLashingPairConfig(sideName, endpointSpec));
            }
        }

        /// <summary>
        /// Turns a table entry into lookup keys for one side. For example, fwd with entry 1a/14
        /// gives fwd:LashingPoint_1a and fwd_14.
        /// </summary>
        private static LashingPairConfig CreateLashingPairConfig(string sideName, ChainEndpointSpec endpointSpec)
        {
            return new LashingPairConfig(
                BuildTowerLashingPointKey(sideName, endpointSpec.TopLashingPointName),
                BuildDeckRingPointName(sideName, endpointSpec.DeckRingNumber));
        }

        /// <summary>
        /// Top keys use a colon and ring names an underscore. These formats must stay in step with
        /// ResolveTowerLashingPoints and BuildDRingPointsForFrame respectively, or every lookup
        /// misses.
        /// </summary>
        private static string BuildTowerLashingPointKey(string sideName, string pointName)
        {
            return $"{sideName}:{pointName}";
        }

        private static string BuildDeckRingPointName(string sideName, int deckRingNumber)
        {
            return $"{sideName}_{deckRingNumber:00}";
        }

        /// <summary>
        /// Checks each requested pair in turn. A missing top key is recorded and the ring lookup
        /// skipped, so a pair missing both points is listed only under top points. A line no longer
        /// than RhinoMath.ZeroTolerance is recorded as invalid. Only fully resolved pairs land in
        /// ValidPairs, in request order.
        /// </summary>
        private static LashingPairResolution ResolveValidLashingPairs(
            IEnumerable<LashingPairConfig> pairSpecs,
            IReadOnlyDictionary<string, Point3d> topLashingPoints,
            IReadOnlyDictionary<string, Point3d> deckRingPoints)
        {
            var validPairs = new List<ValidLashingPair>();
            var missingTopLashingPointKeys = new List<string>();
            var missingDeckRingPointNames = new List<string>();
            var invalidPairNames = new List<string>();

            foreach (LashingPairConfig pairSpec in pairSpecs ?? Array.Empty<LashingPairConfig>())
            {
                if (!topLashingPoints.TryGetValue(pairSpec.TopLashingPointKey, out Point3d topLashingPoint))
                {
                    missingTopLashingPointKeys.Add(pairSpec.TopLashingPointKey);
                    continue;
                }

                if (!deckRingPoints.TryGetValue(pairSpec.BottomDeckRingPointName, out Point3d deckRingPoint))
                {
                    missingDeckRingPointNames.Add(pairSpec.BottomDeckRingPointName);
                    continue;
                }

                var lashLine = new Line(topLashingPoint, deckRingPoint);
                if (!lashLine.IsValid || lashLine.Length <= RhinoMath.ZeroTolerance)
                {
                    invalidPairNames.Add($"{pairSpec.TopLashingPointKey} to {pairSpec.BottomDeckRingPointName}");
                    continue;
                }

                validPairs.Add(new ValidLashingPair(
                    pairSpec.TopLashingPointKey,
                    pairSpec.BottomDeckRingPointName,
                    topLashingPoint,
                    deckRingPoint));
            }

            return new LashingPairResolution(
                validPairs,
                missingTopLashingPointKeys,
                missingDeckRingPointNames,
                invalidPairNames);
        }

        /// <summary>
        /// Summarises which kinds of failure occurred, in a fixed order, without naming individual
        /// keys. The generic message covers a null resolution or one with no recorded failures.
        /// </summary>
        private static string BuildChainPairResolutionError(LashingPairResolution resolution)
        {
            if (resolution is null)
            {
                return "Could not resolve requested chain pairs.";
            }

            var parts = new List<string>();
            if (resolution.MissingTopLashingPointKeys.Count > 0)
            {
                parts.Add("missing tower lashing point(s)");
            }

            if (resolution.MissingDeckRingPointNames.Count > 0)
            {
                parts.Add("missing floor chain point(s)");
            }

            if (resolution.InvalidPairNames.Count > 0)
            {
                parts.Add("invalid zero-length chain pair(s)");
            }

            if (parts.Count == 0)
            {
                return "Could not resolve requested chain pairs.";
            }

            return $"Could not resolve all requested chain pairs; {string.Join("; ", parts)}.";
        }

        /// <summary>
        /// Creates one LineCurve per pair, from top point to deck ring, named Chain_&lt;top
        /// key&gt;_to_&lt;ring&gt; (for example Chain_aft:LashingPoint_1a_to_aft_14). Its layer is
        /// taken from lashingContext.LashLine when that value is not negative.
        /// </summary>
        private static List<DefinitionObjectData> BuildChainDefinitionObjects(
            IReadOnlyList<ValidLashingPair> validLashingPairs,
            LashingContext lashingContext)
        {
            var chainObjects = new List<DefinitionObjectData>();
            foreach (ValidLashingPair lashingPair in validLashingPairs)
            {
                string topKey = lashingPair.TopLashingPointKey;
                string bottomName = lashingPair.BottomDeckRingPointName;
                var chainLine = new Line(lashingPair.TopLashingPoint, lashingPair.BottomDeckRingPoint);
                chainObjects.Add(new DefinitionObjectData(
                    new LineCurve(chainLine),
                    CreateChainObjectAttributes($"Chain_{topKey}_to_{bottomName}", lashingContext.LashLine)));
            }

            return chainObjects;
        }

        /// <summary>
        /// A pair request before lookup, holding a side-qualified top key and ring name; null
        /// arguments become empty strings.
        /// </summary>
        private readonly struct LashingPairConfig
        {
            public LashingPairConfig(string topLashingPointKey, string bottomDeckRingPointName)
            {
                TopLashingPointKey = topLashingPointKey ?? string.Empty;
                BottomDeckRingPointName = bottomDeckRingPointName ?? string.Empty;
            }

            public string TopLashingPointKey { get; }

            public string BottomDeckRingPointName { get; }
        }

        /// <summary>
        /// One table entry: the top point name without a side, and the ring number that
        /// BuildDeckRingPointName formats to two digits.
        /// </summary>
        private readonly struct ChainEndpointSpec
        {
            public ChainEndpointSpec(string topLashingPointName, int deckRingNumber)
            {
                TopLashingPointName = topLashingPointName ?? string.Empty;
                DeckRingNumber = deckRingNumber;
            }

            public string TopLashingPointName { get; }

            public int DeckRingNumber { get; }
        }

        /// <summary>
        /// A pair that passed every check. Both names feed the chain object name and both points
        /// define the line.
        /// </summary>
        private readonly struct ValidLashingPair
        {
            public ValidLashingPair(
                string topLashingPointKey,
                string bottomDeckRingPointName,
                Point3d topLashingPoint,
                Point3d bottomDeckRingPoint)
            {
                TopLashingPointKey = topLashingPointKey ?? string.Empty;
                BottomDeckRingPointName = bottomDeckRingPointName ?? string.Empty;
                TopLashingPoint = topLashingPoint;
                BottomDeckRingPoint = bottomDeckRingPoint;
            }

            public string TopLashingPointKey { get; }

            public string BottomDeckRingPointName { get; }

            public Point3d TopLashingPoint { get; }

            public Point3d BottomDeckRingPoint { get; }
        }

        /// <summary>
        /// Outcome of pair resolution. HasErrors is true when any failure list is non-empty, and
        /// the caller treats that as failure even when some pairs are valid.
        /// </summary>
        private sealed class LashingPairResolution
        {
            public LashingPairResolution(
                IReadOnlyList<ValidLashingPair> validPairs,
                IReadOnlyList<string> missingTopLashingPointKeys,
                IReadOnlyList<string> missingDeckRingPointNames,
                IReadOnlyList<string> invalidPairNames)
            {
                ValidPairs = validPairs ?? Array.Empty<ValidLashingPair>();
                MissingTopLashingPointKeys = missingTopLashingPointKeys ?? Array.Empty<string>();
                MissingDeckRingPointNames = missingDeckRingPointNames ?? Array.Empty<string>();
                InvalidPairNames = invalidPairNames ?? Array.Empty<string>();
            }

            public IReadOnlyList<ValidLashingPair> ValidPairs { get; }

            public IReadOnlyList<string> MissingTopLashingPointKeys { get; }

            public IReadOnlyList<string> MissingDeckRingPointNames { get; }

            public IReadOnlyList<string> InvalidPairNames { get; }

            public bool HasErrors => MissingTopLashingPointKeys.Count > 0
                || MissingDeckRingPointNames.Count > 0
                || InvalidPairNames.Count > 0;
        }

        /// <summary>
        /// A name paired with a point, used for both lashing points and deck rings before they are
        /// put into keyed dictionaries.
        /// </summary>
        private readonly struct NamedPoint
        {
            public NamedPoint(string name, Point3d point)
            {
                Name = name ?? string.Empty;
                Point = point;
            }

            public string Name { get; }

            public Point3d Point { get; }
        }

        /// <summary>
        /// A frame object's name with its original casing, and its box as computed with the
        /// accumulated transform during collection.
        /// </summary>
        private sealed class FrameInfo
        {
            public FrameInfo(string name, BoundingBox boundingBox)
            {
                Name = name ?? string.Empty;
                BoundingBox = boundingBox;
            }

            public string Name { get; }

            public BoundingBox BoundingBox { get; }
        }

        /// <summary>
        /// Geometry and attributes for one object to add to a definition. The geometry is handed to
        /// ModifyGeometry as is, while the attributes are duplicated first.
        /// </summary>
        private sealed class DefinitionObjectData
        {
            public DefinitionObjectData(GeometryBase geometry, ObjectAttributes attributes)
            {
                Geometry = geometry;
                Attributes = attributes;
            }

            public GeometryBase Geometry { get; }

            public ObjectAttributes Attributes { get; }
        }

        /// <summary>
        /// Writes tower lashing points under the TPoint group and deck rings under DPoint. Layer -1
        /// leaves LayerIndex unset on their attributes.
        /// </summary>
        private static void AddDebugPointAnnotations(
            ICollection<DefinitionObjectData> additions,
            IReadOnlyDictionary<string, Point3d> towerLashingPoints,
            IReadOnlyDictionary<string, Point3d> deckRingPoints)
        {
            AddDebugPointAnnotationGroup(additions, "TPoint", towerLashingPoints, layerIndex: -1);
            AddDebugPointAnnotationGroup(additions, "DPoint", deckRingPoints, layerIndex: -1);
        }

        private static void AddDebugPointAnnotationGroup(
            ICollection<DefinitionObjectData> additions,
            string groupName,
            IReadOnlyDictionary<string, Point3d> points,
            int layerIndex)
        {
            if (additions is null || points is null)
            {
                return;
            }

            // Sorting by key keeps debug objects in a stable order. Each point gets a Point plus a
            // TextDot offset by DebugPointLabelOffset, named for example
            // Debug_TPoint_aft_LashingPoint_1a_Point.
            foreach (KeyValuePair<string, Point3d> namedPoint in points.OrderBy(
                         item => item.Key,
                         StringComparer.OrdinalIgnoreCase))
            {
                string namedPointName = groupName + "_" + namedPoint.Key;
                additions.Add(new DefinitionObjectData(
                    new Point(namedPoint.Value),
                    CreateChainObjectAttributes(BuildDebugObjectName(namedPointName, "Point"), layerIndex)));
                additions.Add(new DefinitionObjectData(
                    new TextDot(groupName + ": " + namedPoint.Key, BuildDebugLabelPoint(namedPoint.Value)),
                    CreateChainObjectAttributes(BuildDebugObjectName(namedPointName, "Label"), layerIndex)));
            }
        }

        /// <summary>
        /// Shifts the label equally along all three axes so the dot does not sit on the point
        /// itself.
        /// </summary>
        private static Point3d BuildDebugLabelPoint(Point3d point)
        {
            return new Point3d(
                point.X + DebugPointLabelOffset,
                point.Y + DebugPointLabelOffset,
                point.Z + DebugPointLabelOffset);
        }

        /// <summary>
        /// Colons from top keys become underscores in debug object names.
        /// </summary>
        private static string BuildDebugObjectName(string pointName, string suffix)
        {
            return $"Debug_{pointName.Replace(':', '_')}_{suffix}";
        }

        /// <summary>
        /// Every object this step creates, chain or debug, gets ObjectSourceKey set to
        /// General.InsertChainsStepName, which IsChainObject later uses to find and drop it. A
        /// negative layer index keeps the default LayerIndex.
        /// </summary>
        private static ObjectAttributes CreateChainObjectAttributes(string name, int layerIndex)
        {
            var attributes = new ObjectAttributes
            {
                Name = name
            };
            if (layerIndex >= 0)
            {
                attributes.LayerIndex = layerIndex;
            }

            attributes.SetUserString("ObjectSourceKey", General.InsertChainsStepName);
            return attributes;
        }

        /// <summary>
        /// Rebuilds the whole definition by passing ModifyGeometry duplicates of every existing
        /// non-chain object that has geometry, followed by the additions. Existing objects without
        /// geometry are left out of the rebuilt list. Nothing changes when doc or definition is
        /// null, and error is set when ModifyGeometry reports failure.
        /// </summary>
        private static bool TryReplaceDefinitionGeometry(
            RhinoDoc doc,
            InstanceDefinition definition,
            IReadOnlyList<DefinitionObjectData> additions,
            out string error)
        {
            error = null;
            if (doc is null || definition is null)
            {
                error = "Document or definition is invalid.";
                return false;
            }

            var geometries = new List<GeometryBase>();
            var attributes = new List<ObjectAttributes>();

            foreach (RhinoObject existingObject in definition.GetObjects() ?? Array.Empty<RhinoObject>())
            {
                if (existingObject?.Geometry is null || IsChainObject(existingObject))
                {
                    continue;
                }

                // Existing objects are duplicated before the definition is rewritten; additions
                // were built fresh for this call, so their geometry is passed directly.
                geometries.Add(existingObject.Geometry.Duplicate());
                attributes.Add(existingObject.Attributes?.Duplicate() ?? new ObjectAttributes());
            }

            foreach (DefinitionObjectData added in additions ?? Array.Empty<DefinitionObjectData>())
            {
                if (added?.Geometry is null)
                {
                    continue;
                }

                geometries.Add(added.Geometry);
                attributes.Add(added.Attributes?.Duplicate() ?? new ObjectAttributes());
            }

            bool modified = doc.InstanceDefinitions.ModifyGeometry(
                definition.Index,
                geometries,
                attributes);
            if (!modified)
            {
                error = "Failed to update block definition geometry.";
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Identifies objects written by this step through the exact, case-sensitive
        /// ObjectSourceKey tag; objects without geometry are never treated as chains.
        /// </summary>
        private static bool IsChainObject(RhinoObject rhinoObject)
        {
            if (rhinoObject?.Geometry is null)
            {
                return false;
            }

            string sourceKey = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");
            return General.InsertChainsStepName.Equals(sourceKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds a FrameInfo for each object named FrameAft or FrameFwd in any case that has a valid
        /// box. The visited set is optional on the first call and copied for each child branch, so
        /// a definition cannot contain itself along one path.
        /// </summary>
        private static void CollectFramesRecursive(
            InstanceDefinition towerDefinition,
            Transform currentTransform,
            ICollection<FrameInfo> frames,
            HashSet<int> visited = null)
        {
            if (towerDefinition is null || frames is null)
            {
                return;
            }

            visited ??= new HashSet<int>();
            if (!visited.Add(towerDefinition.Index))
            {
                return;
            }

            foreach (RhinoObject rhinoObject in towerDefinition.GetObjects() ?? Array.Empty<RhinoObject>())
            {
                if (rhinoObject is null)
                {
                    continue;
                }

                // The attribute name is preferred; the object's Name is used when that is null,
                // and an empty string when both are null.
                string objectName = rhinoObject.Attributes?.Name ?? rhinoObject.Name ?? string.Empty;
                if (IsFrameName(objectName))
                {
                    BoundingBox frameBBox =
                        RhinoObjectUtils.GetWorldBoundingBox(rhinoObject, currentTransform);
                    if (frameBBox.IsValid)
                    {
                        frames.Add(new FrameInfo(objectName, frameBBox));
                    }
                }

                // Recursion happens only into block instances named exactly MainCargoGeometry
                // (case-sensitive), so frames inside any other nested block are not collected. The
                // child's transform is composed onto the parent's.
                if (rhinoObject is InstanceObject childInstance && childInstance.InstanceDefinition is not null
                    && "MainCargoGeometry".Equals(objectName))
                {
                    Transform childTransform = currentTransform * childInstance.InstanceXform;
                    CollectFramesRecursive(
                        childInstance.InstanceDefinition,
                        childTransform,
                        frames,
                        new HashSet<int>(visited));
                }
            }
        }

        /// <summary>
        /// A case-insensitive match on the two frame names, the same comparison ResolveTowerFrames
        /// uses, so any collected frame can be selected there.
        /// </summary>
        private static bool IsFrameName(string objectName)
        {
            return string.Equals(objectName, "FrameAft", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(objectName, "FrameFwd", StringComparison.OrdinalIgnoreCase);
        }
    }
}

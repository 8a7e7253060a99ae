/*
 * Repositions Rhino document objects as a group: it stacks them along +Z, swaps them across the
 * group's centre line, turns them a quarter turn about a shared centre, or drops parts onto the
 * mass blocks below them. Each public method first reads every object's world bounding box once,
 * through RhinoObjectUtils.GetWorldBoundingBox with an identity transform, before anything moves.
 * Entries with no object or an invalid box are dropped, and every offset is then computed from
 * those cached boxes. Moves go through doc.Objects.Transform with deleteOriginal set, so objects
 * are replaced in place rather than copied, and problems are reported through Logger instead of
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriLor.Utilities.SelectionUtils;
using static LanriLor.Utilities.SelectionUtils.Enums;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LanriLor.Utilities
{
    public static class ObjTransformationService
    {
        /// <summary>
        /// 依选取顺序把物件堆叠在第一个物件之上（+Z）。
        /// 对齐基准固定为「第一个物件的 BBox」（X 取最小值、Y 取中心），之后每个物件与其对齐，
        /// 因此即使物件大小不同也能正确地垂直堆叠（不会因为不断累积中心而越堆越斜）。
        /// 若 isPreSelected，则改依物件本身 BBox 在世界坐标的 X 最小值排序后再堆。
        /// </summary>
        public static void DistributeStack(
            RhinoDoc doc,
            List<ObjRef> selections,
            bool isPreSelected)
        {
            // Offsets no larger than this on every axis are treated as already aligned, and that
            // object is not transformed.
            double tolerance = doc.ModelAbsoluteTolerance;

            var items = selections
                .Select(item => new
                {
                    Obj = item.Object(),
                    BBox = RhinoObjectUtils.GetWorldBoundingBox(item.Object(), Transform.Identity, false, false)
                })
                .Where(item => item.Obj != null && item.BBox.IsValid)
                .ToList();

            // Without pre-selection the pick order is kept, so the first picked object is the
            // base; with it, the box with the smallest Min.X becomes the base.
            if (isPreSelected)
            {
                items = items
                    .OrderBy(item => item.BBox.Min.X)
                    .ToList();
            }

            // The count is checked after filtering, so two picks where one has no valid box still
            // end here.
            if (items.Count < 2)
            {
                Logger.Warn("No valid objects to stack.");
                return;
            }

            // 第一个物件的 BBox：作为整组的 X / Y 对齐参考与底部起点
            var anchorBox = items[0].BBox;
            double anchorX = anchorBox.Min.X;
            double anchorY = 0.5 * (anchorBox.Min.Y + anchorBox.Max.Y);
            // Running top of the stack; the base object itself is never moved.
            double currentTopZ = anchorBox.Max.Z;

            for (int i = 1; i < items.Count; i++)
            {
                var item = items[i];
                var bbox = item.BBox;

                // Example: with currentTopZ at 10 and a box spanning Z 3 to 8, dz is 7 and height
                // is 5, so the object ends up on 10 to 15 and the next one starts at 15.
                double bboxMinZ = bbox.Min.Z;
                double height = bbox.Max.Z - bbox.Min.Z;

                // 把此物件的 Z 底面放到「当前堆叠顶面」上
                double dz = currentTopZ - bboxMinZ;

                // X / Y：对齐到第一个物件（X 取 BBox 最小值，Y 取 BBox 中心，确保每次偏移都是相对同一把尺）
                double dx = anchorX - bbox.Min.X;
                double objCenterY = 0.5 * (bbox.Min.Y + bbox.Max.Y);
                double dy = anchorY - objCenterY;

                // Only a translation is applied, and the cached boxes are not refreshed
                // afterwards, so currentTopZ advances by height rather than by re-reading the
                // moved box.
                if (Math.Abs(dx) > tolerance || Math.Abs(dy) > tolerance || Math.Abs(dz) > tolerance)
                {
                    var transform = Transform.Translation(dx, dy, dz);
                    doc.Objects.Transform(item.Obj, transform, true);
                }

                // 更新堆叠顶面：原始顶面 + 物件高度
                currentTopZ += height;
            }

            Logger.Info($"Stacked {items.Count} objects");
        }

        /// <summary>
        /// Moves each object to the opposite side of the group's centre line and turns it 180
        /// degrees about a vertical axis through its own box centre. isMirrorByXAxis selects the Y
        /// centre line, otherwise the X one is used, and at least two valid objects are required.
        /// </summary>
        public static void MirrorOnAxis(RhinoDoc doc, List<ObjRef> selections, bool isMirrorByXAxis)
        {
            var items = selections
                .Select(itemObj => new
                {
                    Obj = itemObj.Object(),
                    BBox = RhinoObjectUtils.GetWorldBoundingBox(itemObj.Object(), Transform.Identity, false, false)
                })
                .Where(item => item.Obj != null && item.BBox.IsValid)
                .ToList();

            if (items.Count < 2)
            {
                Logger.Warn("Need at least 2 valid objects!");
                return;
            }

            // The group extent covers all boxes; only the pair for the chosen axis is used below.
            double minX = items.Min(item => item.BBox.Min.X);
            double maxX = items.Max(item => item.BBox.Max.X);
            double minY = items.Min(item => item.BBox.Min.Y);
            double maxY = items.Max(item => item.BBox.Max.Y);

            if (isMirrorByXAxis)
            {
                // 中心线（Y 方向）：取所有组件世界 BBox 的 Y 范围中点
                double centerY = 0.5 * (minY + maxY);
                // 对 Y 镜像：目标坐标 = 2*center - 当前坐标，等效为沿 Y 轴平移
                foreach (var item in items)
                {
                    double center = 0.5 * (item.BBox.Min.Y + item.BBox.Max.Y);
                    // Example: a group Y range of 0 to 100 gives centerY 50, so an item centred at
                    // 20 gets dy 60 and ends up centred at 80.
                    double dy = 2.0 * centerY - center - center; // = 2*(centerY - center)
                    var transform = Transform.Translation(0.0, dy, 0.0);
                    Transform rotation = Transform.Rotation(Math.PI, Vector3d.ZAxis, item.BBox.Center);
                    // transform * rotation applies the rotation first; it turns about the box
                    // centre, so the centre stays put and the translation alone decides where it
                    // lands.
                    doc.Objects.Transform(item.Obj, transform * rotation, true);
                }
                Logger.Debug($"Mirror-translate on Xaxis. Center line y = {centerY:0.##} mm.");
            }
            else
            {
                // 中心线（X 方向）：取所有组件世界 BBox 的 X 范围中点
                double centerX = 0.5 * (minX + maxX);
                // 对 X 镜像：目标坐标 = 2*center - 当前坐标，等效为沿 X 轴平移
                foreach (var item in items)
                {
                    double center = 0.5 * (item.BBox.Min.X + item.BBox.Max.X);
                    double dx = 2.0 * centerX - center - center; // = 2*(centerX - center)
                    var transform = Transform.Translation(dx, 0.0, 0.0);
                    Transform rotation = Transform.Rotation(Math.PI, Vector3d.ZAxis, item.BBox.Center);
                    doc.Objects.Transform(item.Obj, transform * rotation, true);
                }
                Logger.Debug($"Mirror-translate on Yaxis. Center line x = {centerX:0.##} mm");
            }
        }

        /// <summary>
        /// Turns all valid objects together a quarter turn clockwise, seen from +Z, about the
        /// centre of the union of their boxes, so their layout relative to each other is kept.
        /// </summary>
        public static void Rotate90(RhinoDoc doc, List<ObjRef> selections)
        {
            var items = selections
                .Select(itemObj => new
                {
                    Obj = itemObj.Object(),
                    BBox = RhinoObjectUtils.GetWorldBoundingBox(itemObj.Object(), Transform.Identity, false, false)
                })
                .Where(item => item.Obj != null && item.BBox.IsValid)
                .ToList();

            if (items.Count < 1)
            {
                Logger.Warn("Need at least 1 valid objects!");
                return;
            }

            // BoundingBox is a struct, so Union grows this local copy without changing items[0].
            var unionBox = items[0].BBox;
            for (int i = 1; i < items.Count; i++)
            {
                unionBox.Union(items[i].BBox);
            }

            if (!unionBox.IsValid)
            {
                Logger.Warn("Union bounding box is invalid!");
                return;
            }

            Point3d center = unionBox.Center;
            foreach (var item in items)
            {
                Transform rotation = Transform.Rotation(-Math.PI / 2.0, Vector3d.ZAxis, center);
                doc.Objects.Transform(item.Obj, rotation, true);
            }
        }

        /// <summary>
        /// 将选中的零件沿 Z 轴方向移动到其下方支撑物之上，
        /// 从而模拟「重力」作用把零件落到支撑面上。
        /// 算法：对每个被选零件，找出与其 XY 投影相交、且 BBox 最高 Z 不高于零件 BBox 底部的最高质量块，
        /// 将底部放到该顶面之上 <paramref name="clearance"/> 的位置。
        /// 若下方没有支撑物，则落到 <paramref name="floorZ"/> 高度之上。
        /// 返回实际发生位移的零件数量。
        /// </summary>
        public static int MoveByGravity(RhinoDoc doc, List<RhinoObject> selections, double floorZ, double clearance = 0.1)
        {
            // Null or empty input returns 0 before anything is read from the document.
            if (doc == null || selections == null || selections.Count == 0)
            {
                Logger.Warn("Gravity apply with invalid parameters!");
                return 0;
            }

            // The lower bound keeps comparisons meaningful when the model tolerance is zero;
            // clamping clearance to 0 or more means a part's bottom never ends up below supportZ.
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);
            clearance = Math.Max(0.0, clearance);

            // 被移动的目标集合（有效的 BBox）
            var targets = selections
                .Where(o => o != null)
                .Select(o => new { Obj = o, BBox = RhinoObjectUtils.GetWorldBoundingBox(o, Transform.Identity, false, false) })
                .Where(x => x.BBox.IsValid)
                .ToList();
            if (targets.Count == 0) return 0;

            // Ids of the moving parts, so no moving part is counted as a support, for itself or
            // for another moving part.
            var targetIds = new HashSet<Guid>(targets.Select(x => x.Obj.Id));

            // 候选支撑物：文档中所有质量块（排除被移动的目标本身）
            var shimCandidates = BlockSelectionUtils
                .FindBlockMatchAnyKeys(doc, BlockSelectionUtils.AnyMassBlockKeys, SearchScope.Both)
                .Where(o => o != null && !targetIds.Contains(o.Id))
                .Select(o => new { Obj = o, BBox = RhinoObjectUtils.GetWorldBoundingBox(o, Transform.Identity, false, false) })
                .Where(x => x.BBox.IsValid)
                .ToList();

            int moved = 0;
            foreach (var target in targets)
            {
                // 先以地面为支撑
                double supportZ = floorZ;

                // Keeps the highest top among supports under the part; the tolerance lets a
                // support whose top is up to tol above the part's bottom still count.
                foreach (var support in shimCandidates)
                {
                    // XY 投影需相交
                    if (!OverlapsXY(target.BBox, support.BBox, tol)) continue;
                    // 支撑物顶面需不高于零件底部，否则视为不在下方支撑范围（可能是叠在上方的其他物件）
                    if (support.BBox.Max.Z > target.BBox.Min.Z + tol) continue;
                    supportZ = Math.Max(supportZ, support.BBox.Max.Z);
                }

                // Example: with the part's bottom at 50, overlapping supports topped at 20 and 30,
                // floorZ 0 and clearance 0.1, supportZ is 30 and dz is -19.9. dz can also be
                // positive, which lifts a part sitting below its support plus clearance.
                double targetBottomZ = supportZ + clearance;
                double dz = targetBottomZ - target.BBox.Min.Z;
                // Parts already within tol of their resting height are skipped and not counted.
                if (Math.Abs(dz) <= tol) continue;

                var transform = Transform.Translation(0.0, 0.0, dz);
                doc.Objects.Transform(target.Obj, transform, true);
                moved++;
            }

            return moved;
        }

        /// <summary>
        /// Boxes count as overlapping in plan unless they are separated by more than tol along X or
        /// Y, and Z is ignored; with tol 0.001, a.Max.X 10 and b.Min.X 10.0005 still overlap.
        /// </summary>
        private static bool OverlapsXY(BoundingBox a, BoundingBox b, double tol)
        {
            if (a.Max.X < b.Min.X - tol) return false;
            if (b.Max.X < a.Min.X - tol) return false;
            if (a.Max.Y < b.Min.Y - tol) return false;
            if (b.Max.Y < a.Min.Y - tol) return false;
            return true;
        }
    }
}

/*
 * Holds string constants for command names, each value being br_ followed by the constant's own
 * name, so code can refer to a command through a named constant instead of repeating the literal;
 * as const fields they are copied into callers at compile time.
 */
namespace LanriLor.Constants
{
    public class Commands
    {
        public const string ShowEllarixPanel = "br_ShowEllarixPanel";

        public const string MakeLayout = "br_MakeLayout";
        public const string CheckStability = "br_CheckStability";
        public const string SaveTankStates = "br_SaveTankStates";
        public const string ToggleClippingPlane = "br_ToggleClippingPlane";
        public const string ScaleLayout = "br_ScaleLayout";
        public const string GenerateLashingReport = "br_GenerateLashingReport";

        public const string LashingDesign = "br_LashingDesign";

        public const string ToggleGravity = "br_ToggleGravity";

        public const string MoveNextUnload = "br_MoveNextUnload";

        public const string CargoDown = "br_CargoDown";
        public const string CargoUp = "br_CargoUp";

        public const string DistributionStack = "br_DistributionStack";

        public const string MirrorOnXAxis = "br_MirrorOnXAxis";
        public const string MirrorOnYAxis = "br_MirrorOnYAxis";
        public const string Rotate90 = "br_Rotate90";
    }
}

/*
 * Shared string constants: plugin and settings file names, lashing folders and linked block files,
 * Rhino layer full paths, object names, view names, prompt texts and lashing step names. The
 * struct holds only constants, so its members are read through the type name and nothing is ever
 * stored in an instance.
 */
namespace LanriLor.Constants;

public struct General
{
    public const string PluginName = "EllarixTools";
    public const string SettingsFileName = "EllarixToolsSettings.json";

    public const string LayoutPageName = "Layout";
    public const string LashingLayoutPrefix = "Lashing_";
    public const string LashingLayoutTemplateFileName = "LashingTemplate.3dm";

    public const string LashFolder = "Lashing";
    public const string LashHebFolder = "Lashing/Heb";
    public const string LashStopperFolder = "Lashing/Stopper";

    public const string LinkedLashingBlockName = "TowerLashingPoints";
    public const string LinkedLashingFileName = "TowerLashingPoints.3dm";

    public const string LinkedDRingBlockName = "DRing_With_Cap";
    public const string LinkedDRingFileName = "DRing_With_Cap.3dm";

    public const string StabilityBaseUrl = "http://localhost:{0}";

    public const string Asterisk = "*";
    /// <summary>
    /// These are used both as the clipping plane object name and as its CpCrossSession user string
    /// value, which is how ClippingPlaneMaker finds a view's earlier plane.
    /// </summary>
    public const string TopViewClippingPlaneName = "TopViewCP";
    public const string _3DViewClippingPlaneName = "_3DViewCP";

    public const string ObjectSourceKey = "ObjectSourceKey";

    /// <summary>
    /// Fixed names for lashing workflow steps; renaming one changes the text any lookup by name
    /// must match.
    /// </summary>
    public const string CreateTowerWrapperBlockStepName = "CreateTowerWrapperBlockStep";
    public const string CaptureMinZSnapshotStepName = "CaptureMinZSnapshotStep";
    public const string RestoreMinZFromSnapshotStepName = "RestoreMinZFromSnapshotStep";
    public const string CreateLashingPointsStepName = "CreateLashingPointsStep";
    public const string InsertHebStepName = "InsertHebStep";
    public const string InsertStopperStepName = "InsertStopperStep";
    public const string InsertChainsStepName = "InsertChainsStep";

    public const string CargoLayerParent = "Cargo";
    public const string CargoLayerPOD = "POD";
    /// <summary>
    /// Rhino layer full paths join parent and child with "::", so this is "Cargo::POD".
    /// </summary>
    public const string CargoLayerPodFullPath = CargoLayerParent + "::" + CargoLayerPOD;
    public const string CargoLayerPOL = "POL";
    public const string CargoLayerPolFullPath = CargoLayerParent + "::" + CargoLayerPOL;
    public const string CargoLayerReference = "Ref";
    public const string CargoLayerRefFullPath = CargoLayerParent + "::" + CargoLayerReference;
    public const string CargoLayerBoxFullPath = CargoLayerParent + "::Box";
    public const string CargoLayerHatchFullPath = CargoLayerParent + "::Hatch";
    public const string CargoLayerTopViewFullPath = CargoLayerParent + "::TopView";
    public const string CargoLayerSideViewFullPath = CargoLayerParent + "::SideView";
    public const string CargoLayerAftViewFullPath = CargoLayerParent + "::AftView";

    public const string CargoLayerLashingSystemFullPath = CargoLayerParent + "::Lashing";
    /// <summary>
    /// Nested two levels under the parent: "Cargo::Lashing::Line".
    /// </summary>
    public const string CargoLayerLashingLinesFullPath = CargoLayerLashingSystemFullPath + "::Line";
    public const string CargoLayerModelTextFullPath = CargoLayerParent + "::Modeltext";
    public const string CargoLayerDetailTextFullPath = CargoLayerParent + "::Detailtext";
    /// <summary>
    /// Full layer path that receives every new view clipping plane.
    /// </summary>
    public const string ViewClippingPlane = "Ship::View::ClippingPlane";

    public const string MainCargoGeometryName = "MainCargoGeometry";
    public const string CargoEdgesName = "box edge";
    public const string CargoHatchName = "box hatch";
    public const string CargoLabelName = "Cargo Label";

    public const string TowerAftCurveName = "AftOD";
    public const string TowerFwdCurveName = "FwdOD";
    public const string TowerFrameAftName = "FrameAft";
    public const string TowerFrameFwdName = "FrameFwd";
    public const string TowerLeanAngleRadiansKey = "TowerLeanAngleRad";

    public const string PleaseSelectCargoOrCover = "Please select cargo/cover";
    public const string PleaseSelectTowerSection = "Please select tower section cargo";
    /// <summary>
    /// Question wording for switching on clipping from Side-view clicks and, separately, for the
    /// Perspective view.
    /// </summary>
    public const string ToggleClippingPlaneSideView = "Enable auto clipping when clicking in the Side view?";
    public const string ToggleClippingPlane3DView = "Also enable Perspective View clipping?";

    public const string GetListTanks = "GetListTanks";
    public const string ImportStowagePlan = "ImportStowagePlan";

    /// <summary>
    /// MouseListener compares "Side" without regard to case, while "Top" and "Perspective" are
    /// looked up with case-sensitive view searches.
    /// </summary>
    public const string SideView = "Side";
    public const string Top = "Top";
    public const string PerspectiveView = "Perspective";

    public const string LayoutGroupName = "DefaultLayout";
    public const string AllValue = "All";
}

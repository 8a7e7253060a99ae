using LanriLor.Constants;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LanriLor.Utilities.CargoUtils;

/// <summary>
/// Builds the item-name labels placed on a cargo box: one on the top face for the layout details and
/// one on each long side for the model views. The box runs from the origin to length, width and
/// height in millimetres, as the cargo definition does.
/// </summary>
public static class CargoLabelHelper
{
    /// <summary>
    /// A character is taken to be 0.6 of the text height wide when fitting a label to its face.
    /// </summary>
    private const double CharacterWidthRatio = 0.6;

    /// <summary>
    /// A label uses at most 90% of the face length and half of the face height, so it stays inside
    /// the face and does not make the block's bounding box bigger.
    /// </summary>
    private const double LengthFillRatio = 0.9;
    private const double HeightFillRatio = 0.5;

    /// <summary>
    /// Returns the label texts with their attributes, in the order top, starboard side (Y = 0), port
    /// side (Y = width). A blank name or a box without size gives no labels.
    /// </summary>
    public static IEnumerable<(GeometryBase Geometry, ObjectAttributes Attributes)> BuildSideTexts(
        RhinoDoc doc,
        string items,
        double lengthMm,
        double widthMm,
        double heightMm,
        int detailTextLayer,
        int modelTextLayer)
    {
        var text = items?.Trim();
        if (doc == null || string.IsNullOrWhiteSpace(text) || lengthMm <= 0 || widthMm <= 0 || heightMm <= 0)
        {
            return Array.Empty<(GeometryBase, ObjectAttributes)>();
        }

        // Each plane's X axis runs along the length so the name reads left to right when the face
        // is seen from outside: the starboard side looks towards -Y, the port side towards +Y.
        var topPlane = new Plane(new Point3d(lengthMm / 2.0, widthMm / 2.0, heightMm), Vector3d.XAxis, Vector3d.YAxis);
        var starboardPlane = new Plane(new Point3d(lengthMm / 2.0, 0.0, heightMm / 2.0), Vector3d.XAxis, Vector3d.ZAxis);
        var portPlane = new Plane(new Point3d(lengthMm / 2.0, widthMm, heightMm / 2.0), -Vector3d.XAxis, Vector3d.ZAxis);

        return new[]
        {
            BuildLabel(doc, text, topPlane, lengthMm, widthMm, detailTextLayer),
            BuildLabel(doc, text, starboardPlane, lengthMm, heightMm, modelTextLayer),
            BuildLabel(doc, text, portPlane, lengthMm, heightMm, modelTextLayer)
        };
    }

    /// <summary>
    /// The text height is the smaller of what fits the face length for this many characters and
    /// half the face height. Example: "CRATE 1" on a 7000 x 2000 face gives min(1500, 1000) = 1000.
    /// </summary>
    private static (GeometryBase, ObjectAttributes) BuildLabel(
        RhinoDoc doc,
        string text,
        Plane plane,
        double faceLength,
        double faceHeight,
        int layerIndex)
    {
        var textHeight = Math.Min(
            faceLength * LengthFillRatio / (text.Length * CharacterWidthRatio),
            faceHeight * HeightFillRatio);

        var label = new TextEntity
        {
            Plane = plane,
            PlainText = text,
            TextHeight = textHeight,
            Justification = TextJustification.MiddleCenter,
            DimensionStyleId = doc.DimStyles.Current.Id
        };

        var attributes = new ObjectAttributes { Name = General.CargoLabelName };
        // A negative index leaves the attributes' default layer, as for the other definition
        // geometry.
        if (layerIndex >= 0)
        {
            attributes.LayerIndex = layerIndex;
        }

        return (label, attributes);
    }
}

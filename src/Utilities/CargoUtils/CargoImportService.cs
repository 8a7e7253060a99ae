using System;
using System.Collections.Generic;
using LanriLor.Constants;
using LanriLor.Models.Cargo;
using Rhino;

namespace LanriLor.Utilities.CargoUtils;

/// <summary>
/// Imports a previewed packing list into the document: one cargo block per copy of each row. A row
/// that fails is counted and skipped, and the remaining rows are still imported.
/// </summary>
public static class CargoImportService
{
    /// <summary>
    /// Fails without importing anything when the sheet cannot be read with this mapping, and also
    /// when no cargo could be inserted. InsertedCount counts blocks, so a row with Quantity 3 adds
    /// 3; FailedCount counts rows, so a row counts once however many of its copies failed.
    /// </summary>
    public static (bool Success, CargoImportSummary Summary, string ErrorMessage) ImportCargoList(
        RhinoDoc doc,
        PackingListPreviewData previewData,
        IReadOnlyDictionary<StandardCargoImportField, string> columnMapping,
        CargoType cargoType)
    {
        if (doc == null)
        {
            return (false, null, "Document is not available.");
        }

        var (readSuccess, records, readError) = PackingListConverter.ReadCargo(previewData, columnMapping, cargoType);
        if (!readSuccess)
        {
            return (false, null, readError);
        }

        // Rows the converter skipped (blank name, bad quantity, size, weight or CoG) are already
        // failed rows.
        var summary = new CargoImportSummary { ImportedRows = previewData.Rows?.Count ?? 0 };
        summary.FailedCount = summary.ImportedRows - records.Count;

        // New cargo take the colouring the document shows now, as in the create dialog: an
        // undefined colouring falls back to colouring by reference.
        var colorPreference = CargoUtilities.FindActiveCargoLayer(doc);
        if (colorPreference == ColorBy.Undefined)
        {
            colorPreference = ColorBy.Reference;
        }
        foreach (var record in records)
        {
            // Create changes the DTO it is given (unique item name, normalized block path), so
            // every copy gets a fresh one; this one only checks the row once.
            if (!record.ToCreateDto(colorPreference, cargoType).TryValidate(out var validationMessage))
            {
                Logger.Warn($"Skip cargo {record.Items}: {validationMessage}");
                summary.FailedCount++;
                continue;
            }

            // A row without an L/T/V position is put where new cargo goes, off the starboard side.
            var insertion = record.BuildInsertionTransform();
            if (insertion.IsIdentity)
            {
                insertion = CargoUtilities.GetDefaultTransformStarboardPosition(doc);
            }

            var rowFailed = false;
            for (var copy = 1; copy <= record.Quantity; copy++)
            {
                var (created, _, error) = CargoBuilderService.Create(doc, record.ToCreateDto(colorPreference, cargoType), insertion);
                if (created)
                {
                    summary.InsertedCount++;
                    continue;
                }

                Logger.Warn($"Import cargo {record.Items} ({copy}/{record.Quantity}) failed: {error}");
                rowFailed = true;
            }

            if (rowFailed)
            {
                summary.FailedCount++;
            }
        }

        doc.Views.Redraw();
        Logger.Info($"Import cargo rows {summary.ImportedRows}, inserted {summary.InsertedCount}, failed {summary.FailedCount}.");

        if (summary.InsertedCount == 0)
        {
            return (false, summary, $"No cargo imported: {summary.FailedCount} of {summary.ImportedRows} rows failed. See the log for each row.");
        }

        return (true, summary, null);
    }
}

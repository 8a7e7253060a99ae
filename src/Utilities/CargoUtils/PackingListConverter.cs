/*
 * Turns the text grid of a loaded packing list into validated cargo records for one cargo type.
 * ReadCargo first resolves each import field to a column index from the header mapping. It then
 * walks the rows in order and hands each one to BuildCargoRecord, which reads cells through the
 * GetString, GetDouble and GetInt helpers and returns null for any row it rejects. Rejected rows
 * are dropped while the rest are kept, so a successful result can hold fewer records than rows, or
 * none. A missing required mapping or any other exception ends the whole read as a failure
 * carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LanriLor.Constants;
using LanriLor.Models.Cargo;

namespace LanriLor.Utilities.CargoUtils;

public static class PackingListConverter
{
    /// <summary>
    /// Returns success with a possibly empty list, or failure with a message and null records,
    /// never a partial list. A null preview, empty headers or a null mapping are reported without
    /// throwing, and null Rows counts as no rows.
    /// </summary>
    public static (bool Success, List<PackingListCargoRecord> Records, string ErrorMessage) ReadCargo(
        PackingListPreviewData previewData,
        IReadOnlyDictionary<StandardCargoImportField, string> columnMapping, CargoType cargoType)
    {
        if (previewData == null)
        {
            return (false, null, "Packing list preview is not loaded.");
        }

        if (previewData.Headers == null || previewData.Headers.Count == 0)
        {
            return (false, null, "Packing list headers are missing.");
        }

        if (columnMapping == null)
        {
            return (false, null, "Column mapping is missing.");
        }

        try
        {
            // Throws InvalidOperationException when a required field has no usable column, and the
            // catch below turns that into the returned error message.
            var mappedColumnIndexes = GetColumnIndexes(previewData.Headers, columnMapping);
            var records = new List<PackingListCargoRecord>();
            // This is the 1-based position within previewData.Rows, used only in log messages, not
            // a spreadsheet row number.
            var rowNumber = 0;
            foreach (var row in previewData.Rows ?? Array.Empty<string[]>())
            {
                rowNumber++;
                var cargoRecord = BuildCargoRecord(rowNumber, row, mappedColumnIndexes, cargoType);
                if (cargoRecord == null)
                {
                    continue;
                }

                records.Add(cargoRecord);
            }

            return (true, records, null);
        }
        catch (Exception ex)
        {
            Logger.Error($"ReadFile {cargoType} cargo records failed.", ex);
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Maps each field from GetOrderedFields to the 0-based index of its mapped header, or to -1
    /// when the mapping is absent, blank or names no header. Fields outside that list get no entry,
    /// which GetString treats the same as -1.
    /// </summary>
    private static Dictionary<StandardCargoImportField, int> GetColumnIndexes(
        IReadOnlyList<string> headers,
        IReadOnlyDictionary<StandardCargoImportField, string> columnMapping)
    {
        var indexes = new Dictionary<StandardCargoImportField, int>();

        foreach (var field in StandardCargoImportFieldMetadata.GetOrderedFields())
        {
            columnMapping.TryGetValue(field, out var mappedHeader);
            var index = string.IsNullOrWhiteSpace(mappedHeader) ? -1 : FindHeaderIndex(headers, mappedHeader);

            if (StandardCargoImportFieldMetadata.IsRequired(field) && index < 0)
            {
                throw new InvalidOperationException($"Required mapping for '{StandardCargoImportFieldMetadata.GetDisplayName(field)}' is missing.");
            }

            indexes[field] = index;
        }

        return indexes;
    }

    /// <summary>
    /// Returns null to skip a row. The checks run in the order items, quantity, tower values,
    /// dimensions, weight, then centre of gravity, and the first failing check decides. Missing or
    /// unreadable numbers read as 0, so an empty cell fails any positive-only check.
    /// </summary>
    private static PackingListCargoRecord BuildCargoRecord(
        int rowNumber,
        IReadOnlyList<string> row,
        IReadOnlyDictionary<StandardCargoImportField, int> columnIndexes,
        CargoType cargoType)
    {
        var items = GetString(row, columnIndexes, StandardCargoImportField.Items);
        if (string.IsNullOrWhiteSpace(items))
        {
            Logger.Warn($"Skip row number {rowNumber}, item name empty!");
            return null;
        }

        var blockPath = GetString(row, columnIndexes, StandardCargoImportField.BlockPath);
        var isLinkedBlock = !string.IsNullOrWhiteSpace(blockPath);
        // An empty quantity cell means 1, and 1 is also the fallback passed for text that does not
        // parse. Only an explicit 0 or a negative value skips the row.
        var quantity = GetInt(row, columnIndexes, StandardCargoImportField.Quantity, 1);
        if (quantity <= 0)
        {
            Logger.Warn($"Skip row number {rowNumber}, item name {items}, quantity <= 0");
            return null;
        }

        var length = GetDouble(row, columnIndexes, StandardCargoImportField.Length);
        var width = GetDouble(row, columnIndexes, StandardCargoImportField.Width);
        var height = GetDouble(row, columnIndexes, StandardCargoImportField.Height);

        var towerOdSmall = GetDouble(row, columnIndexes, StandardCargoImportField.TowerOdSmall);
        var towerOdLarge = GetDouble(row, columnIndexes, StandardCargoImportField.TowerOdLarge);
        var towerAdd = GetDouble(row, columnIndexes, StandardCargoImportField.TowerAddToLengthEachSide);
        var towerFrameHeight = GetDouble(row, columnIndexes, StandardCargoImportField.TowerFrameHeight);
        var towerFrameWidth = GetDouble(row, columnIndexes, StandardCargoImportField.TowerFrameWidth);

        // Tower sections need all five tower values to be positive, and rows that fail this are
        // skipped without a warning.
        if (CargoType.TowerSection.Equals(cargoType))
        {
            if (towerOdSmall <= 0 || towerOdLarge <= 0 || towerAdd <= 0 || towerFrameHeight <= 0 || towerFrameWidth <= 0)
            {
                return null;
            }
        }
        
        // The larger of width and height becomes the diameter for both, so width 300 and height 0
        // give 300 by 300. When both are 0, the dimension check below rejects the row unless it is
        // a linked block.
        if (CargoType.Pipe.Equals(cargoType))
        {
            var diameter = Math.Max(width, height);
            if (diameter > 0)
            {
                width = diameter;
                height = diameter;
            }
        }

        // A non-empty block path marks a linked block, which may leave its dimensions at 0.
        if (!isLinkedBlock)
        {
            if (length <= 0 || width <= 0 || height <= 0)
            {
                Logger.Warn($"Skip row number {rowNumber}, item name {items}, invalid dimensions <= 0");
                return null;
            }
        }

        var weight = GetDouble(row, columnIndexes, StandardCargoImportField.Weight);
        if (weight <= 0)
        {
            Logger.Warn($"Skip row number {rowNumber}, item name {items}, invalid weight <= 0");
            return null;
        }

        var cogX = GetDouble(row, columnIndexes, StandardCargoImportField.CogX);
        var cogY = GetDouble(row, columnIndexes, StandardCargoImportField.CogY);
        var cogZ = GetDouble(row, columnIndexes, StandardCargoImportField.CogZ);
        var isSimpleCargo = !isLinkedBlock;

        // A cog of 0 passes because it counts as missing and is filled in below. A given cog must
        // lie strictly inside the box, so cogX 2000 with length 2000 is rejected.
        if (isSimpleCargo)
        {
            if (cogX >= length || cogY >= width || cogZ >= height)
            {
                Logger.Warn($"Skip row number {rowNumber}, simple item name {items}, invalid cog value!");
                return null;
            }
        }
        
        if (isLinkedBlock)
        {
            // The linked-block cog is checked only when at least one dimension is given. In that
            // case an axis whose dimension is 0 rejects any positive cog on it.
            var hasBlockDimension = (length > 0) || (width > 0) || (height > 0);

            if (hasBlockDimension)
            {
                if (cogX >= length || cogY >= width || cogZ >= height)
                {
                    Logger.Warn($"Skip row number {rowNumber}, linked block item name {items}, invalid cog value!");
                    return null;
                }
            }
        }

        // Non-positive cog values default to the box centre, so length 2000, width 1000 and height
        // 500 with empty cog cells give 1000, 500 and 250.
        if (cogX <= 0)
        {
            cogX = length / 2.0;
        }

        if (cogY <= 0)
        {
            cogY = width / 2.0;
        }

        if (cogZ <= 0)
        {
            cogZ = height / 2.0;
        }
        
        // This fails only where a dimension is 0, so a linked block without dimensions must supply
        // all three cog values itself.
        if (cogX <= 0 || cogY <= 0 || cogZ <= 0)
        {
            Logger.Warn($"Skip row number {rowNumber}, item name {items}, can not calculate valid Cog!");
            return null;
        }

        return new PackingListCargoRecord
        {
            Items = items,
            BlockPath = blockPath,
            Quantity = quantity,
            PortOfLoading = GetString(row, columnIndexes, StandardCargoImportField.PortOfLoading),
            PortOfDestination = GetString(row, columnIndexes, StandardCargoImportField.PortOfDestination),
            Reference = GetString(row, columnIndexes, StandardCargoImportField.Reference),
            Length = length,
            Width = width,
            Height = height,
            Weight = weight,
            CogX = cogX,
            CogY = cogY,
            CogZ = cogZ,
            Stackable = GetString(row, columnIndexes, StandardCargoImportField.Stackable),
            DeckOption = GetString(row, columnIndexes, StandardCargoImportField.DeckOption),
            LPosition = GetDouble(row, columnIndexes, StandardCargoImportField.LPosition),
            TPosition = GetDouble(row, columnIndexes, StandardCargoImportField.TPosition),
            VPosition = GetDouble(row, columnIndexes, StandardCargoImportField.VPosition),
            RotationDegrees = GetDouble(row, columnIndexes, StandardCargoImportField.Rotation),
            TowerOdSmall = towerOdSmall,
            TowerOdLarge = towerOdLarge,
            TowerAddToLengthEachSide = towerAdd,
            TowerFrameHeight = towerFrameHeight,
            TowerFrameWidth = towerFrameWidth
        };
    }

    /// <summary>
    /// Returns the trimmed cell, or an empty string when the field has no column or the row is
    /// shorter than the index, so short rows are tolerated.
    /// </summary>
    private static string GetString(
        IReadOnlyList<string> row,
        IReadOnlyDictionary<StandardCargoImportField, int> columnIndexes,
        StandardCargoImportField field)
    {
        if (!columnIndexes.TryGetValue(field, out var index) || index < 0 || index >= row.Count)
        {
            return string.Empty;
        }

        return (row[index] ?? string.Empty).Trim();
    }

    /// <summary>
    /// Blank cells give 0, and 0 is also the fallback handed to ParseUtils for text that does not
    /// parse, so callers cannot tell a missing value from zero.
    /// </summary>
    private static double GetDouble(
        IReadOnlyList<string> row,
        IReadOnlyDictionary<StandardCargoImportField, int> columnIndexes,
        StandardCargoImportField field)
    {
        var text = GetString(row, columnIndexes, field);
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        return ParseUtils.ParseDoubleInvariantOrDefault(text, 0, NumberStyles.Float);
    }

    private static int GetInt(
        IReadOnlyList<string> row,
        IReadOnlyDictionary<StandardCargoImportField, int> columnIndexes,
        StandardCargoImportField field,
        int defaultValue)
    {
        var text = GetString(row, columnIndexes, field);
        if (string.IsNullOrWhiteSpace(text))
        {
            return defaultValue;
        }

        return ParseUtils.ParseIntInvariantOrDefault(text, defaultValue, NumberStyles.Integer);
    }

    /// <summary>
    /// Uses an exact match that ignores case and returns the first matching index, or -1. The
    /// preview reader gives repeated titles distinct suffixes, so each of them stays reachable.
    /// </summary>
    private static int FindHeaderIndex(IReadOnlyList<string> headers, string mappedHeader)
    {
        for (var i = 0; i < headers.Count; i++)
        {
            if (string.Equals(headers[i], mappedHeader, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }
}

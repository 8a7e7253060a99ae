/*
 * Loads the first worksheet of an .xlsx or .xlsm workbook into a preview: the first used row
 * becomes the headers, and each later row that is not all blank becomes an array of cell texts.
 * Titles are made non-empty and unique. Every row is read across exactly as many columns as there
 * are headers, so all row arrays have the header count. Failures are returned as a message rather
 * than thrown, and a sheet with no used cells is a success with empty lists.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LanriLor.Models.Cargo;

namespace LanriLor.Utilities.CargoUtils;

public static class PackingListPreviewReader
{
    public static (bool Success, PackingListPreviewData PreviewData, string ErrorMessage) ReadFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return (false, null, "File path is invalid or file does not exist.");
        }

        // The extension is lower-cased first, so .XLSX also passes.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension != ".xlsx" && extension != ".xlsm")
        {
            return (false, null, "Please use .xlsx or .xlsm files (.xls is not supported).");
        }

        try
        {
            using var workbook = new XLWorkbook(filePath);
            var worksheet = workbook.Worksheets.FirstOrDefault();
            var firstRowWithData = worksheet?.FirstRowUsed();

            if (firstRowWithData == null)
            {
                return (true, CreateEmptyResult(filePath), null);
            }

            var lastRowWithData = worksheet.LastRowUsed();
            // Columns run from 1 to the last used column of the whole sheet, so a header row
            // shorter than the data still gets a title for every column, with blank ones becoming
            // "Column n".
            var lastColumnWithData = worksheet.LastColumnUsed().ColumnNumber();

            var rawTitles = Enumerable.Range(1, lastColumnWithData)
                .Select(colIndex => GetCellText(firstRowWithData.Cell(colIndex)))
                .ToList();

            var headers = GenerateUniqueHeaders(rawTitles);

            var dataRows = new List<string[]>();
            var firstDataRowIndex = firstRowWithData.RowNumber() + 1;
            var lastDataRowIndex = lastRowWithData.RowNumber();

            for (var rowIdx = firstDataRowIndex; rowIdx <= lastDataRowIndex; rowIdx++)
            {
                var rowValues = Enumerable.Range(1, headers.Count)
                    .Select(colIdx => GetCellText(worksheet.Cell(rowIdx, colIdx)))
                    .ToArray();

                // Rows whose cells are all blank are dropped, so row positions in the result no
                // longer line up with sheet rows.
                if (rowValues.Any(text => !string.IsNullOrWhiteSpace(text)))
                {
                    dataRows.Add(rowValues);
                }
            }

            var previewData = new PackingListPreviewData
            {
                FilePath = filePath,
                Headers = headers,
                Rows = dataRows
            };

            return (true, previewData, null);
        }
        catch (Exception ex)
        {
            Logger.Error($"[PackingList] Error reading file: {filePath}", ex);
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Blank titles become "Column n", with n 1-based. Repeats, compared ignoring case, get a
    /// running count, so Weight, weight and a blank give Weight, weight (2) and Column 3.
    /// </summary>
    private static List<string> GenerateUniqueHeaders(List<string> rawTitles)
    {
        var uniqueHeaders = new List<string>();
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < rawTitles.Count; i++)
        {
            var title = string.IsNullOrWhiteSpace(rawTitles[i]) ? $"Column {i + 1}" : rawTitles[i];

            if (counts.TryGetValue(title, out var count))
            {
                counts[title] = count + 1;
                uniqueHeaders.Add($"{title} ({counts[title]})");
            }
            else
            {
                counts[title] = 1;
                uniqueHeaders.Add(title);
            }
        }

        return uniqueHeaders;
    }

    private static string GetCellText(IXLCell cell)
    {
        // Numbers are taken as invariant text, since the converter parses invariant and a displayed
        // thousands separator or decimal comma would fail; other cells keep their displayed form.
        if (cell.DataType == XLDataType.Number)
        {
            return cell.GetDouble().ToString(CultureInfo.InvariantCulture);
        }

        // Cells that are not numbers use the formatted text, then the raw value as text, then an
        // empty string, and the result is trimmed.
        return (cell.GetFormattedString() ?? cell.GetValue<string>() ?? string.Empty).Trim();
    }

    private static PackingListPreviewData CreateEmptyResult(string path)
    {
        return new PackingListPreviewData
        {
            FilePath = path,
            Headers = new List<string>(),
            Rows = new List<string[]>()
        };
    }
}

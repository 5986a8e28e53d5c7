// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): Excel reading and writing through ClosedXML.
using System.Data;
using System.Reflection;
using ClosedXML.Excel;

namespace Prireto.Common.Core.Utils;

public static class ExcelHelper
{
    /// <summary>The column of a DataTable read with <c>includeRowNumber</c> that holds the sheet's row number.</summary>
    public const string ExcelRowNumberColumn = "__ExcelRowNumber";

    /// <summary>The text of the cell in <paramref name="row"/> under the header named <paramref name="columnName"/>
    /// (first used row of the sheet, compared without case); "" when there is no such column.</summary>
    public static string GetColumnName(this IXLRow row, string columnName)
    {
        var headerRow = row.Worksheet.FirstRowUsed();
        if (headerRow is null)
        {
            return string.Empty;
        }

        foreach (var header in headerRow.CellsUsed())
        {
            if (string.Equals(header.GetString().Trim(), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return row.Cell(header.Address.ColumnNumber).GetString().Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>Maps each data row of the first sheet (the rows under the header row) with <paramref name="map"/>.
    /// The errors of a row are reported in <see cref="ExcelResult{T}.Errors"/> under its number among the data rows (the
    /// first row under the header is 1); with <paramref name="continueOnError"/> a row mapped with errors stays in
    /// <see cref="ExcelResult{T}.Data"/>, without it any such row leaves Data null. A file that is no workbook gives an
    /// error of row 0.</summary>
    public static ExcelResult<T> Transform<T>(Stream stream, Func<IXLRow, (T? Result, IList<string> Errors)> map,
        bool continueOnError = false)
    {
        var result = new ExcelResult<T>();
        var items = new List<T>();
        try
        {
            using var workbook = new XLWorkbook(stream);
            var sheet = workbook.Worksheets.First();
            var headerRow = sheet.FirstRowUsed();
            if (headerRow is null)
            {
                result.Data = items.ToAsyncEnumerable();
                return result;
            }

            var position = 0;
            foreach (var row in sheet.RowsUsed().Where(x => x.RowNumber() > headerRow.RowNumber()))
            {
                position++;
                var (item, errors) = map(row);
                if (errors is { Count: > 0 })
                {
                    result.Errors.Add(new RowError { RowNumber = position, Messages = errors.ToList() });
                }

                if (item is not null)
                {
                    items.Add(item);
                }
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or FormatException or ArgumentException or InvalidOperationException)
        {
            result.Errors.Add(new RowError { RowNumber = 0, Messages = [ex.Message] });
            return result;
        }

        result.Data = result.Errors.Count > 0 && !continueOnError ? null : items.ToAsyncEnumerable();
        return result;
    }

    /// <summary>Writes <paramref name="items"/> to a one-sheet workbook: one column per public property, in declaration order,
    /// or only the properties named in <paramref name="columnMap"/> (property name → header), in the map's order.</summary>
    public static Stream ExportStream<T>(IEnumerable<T> items, IDictionary<string, string>? columnMap = null)
    {
        var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(x => x.CanRead).ToList();
        var columns = columnMap is null
            ? properties.Select(x => (Property: x, Header: x.Name)).ToList()
            : columnMap.Select(pair => (Property: properties.FirstOrDefault(x => x.Name == pair.Key), Header: pair.Value))
                .Where(x => x.Property is not null)
                .Select(x => (Property: x.Property!, x.Header))
                .ToList();

        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Sheet1");
        for (var column = 0; column < columns.Count; column++)
        {
            sheet.Cell(1, column + 1).Value = columns[column].Header;
            sheet.Cell(1, column + 1).Style.Font.Bold = true;
        }

        var rowNumber = 2;
        foreach (var item in items)
        {
            for (var column = 0; column < columns.Count; column++)
            {
                sheet.Cell(rowNumber, column + 1).Value = ToCellValue(columns[column].Property.GetValue(item));
            }

            rowNumber++;
        }

        sheet.Columns().AdjustToContents();
        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        stream.Position = 0;
        return stream;
    }

    /// <summary>Reads a sheet of a workbook file into a DataTable whose columns are named after the header row
    /// (<paramref name="headerRowNumber"/>, 1-based); every value is kept as text. With <paramref name="includeRowNumber"/>
    /// a column <see cref="ExcelRowNumberColumn"/> holds each row's number in the sheet. Null when the file or sheet is missing.</summary>
    public static DataTable? ReadWorksheetFromFile(string filePath, string sheetName, int headerRowNumber = 1,
        bool includeRowNumber = false)
    {
        if (!File.Exists(filePath))
        {
            return null;
        }

        using var workbook = new XLWorkbook(filePath);
        if (!workbook.TryGetWorksheet(sheetName, out var sheet))
        {
            return null;
        }

        var table = new DataTable(sheetName);
        var headerRow = sheet.Row(headerRowNumber);
        var lastColumn = headerRow.LastCellUsed()?.Address.ColumnNumber ?? 0;
        var columnNumbers = new List<int>();
        for (var column = 1; column <= lastColumn; column++)
        {
            var name = headerRow.Cell(column).GetString().Trim();
            if (string.IsNullOrEmpty(name) || table.Columns.Contains(name))
            {
                continue;
            }

            table.Columns.Add(name, typeof(string));
            columnNumbers.Add(column);
        }

        if (includeRowNumber)
        {
            table.Columns.Add(ExcelRowNumberColumn, typeof(int));
        }

        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? headerRowNumber;
        for (var rowNumber = headerRowNumber + 1; rowNumber <= lastRow; rowNumber++)
        {
            var row = sheet.Row(rowNumber);
            if (row.IsEmpty())
            {
                continue;
            }

            var dataRow = table.NewRow();
            for (var index = 0; index < columnNumbers.Count; index++)
            {
                dataRow[index] = row.Cell(columnNumbers[index]).GetString().Trim();
            }

            if (includeRowNumber)
            {
                dataRow[ExcelRowNumberColumn] = rowNumber;
            }

            table.Rows.Add(dataRow);
        }

        return table;
    }

    private static XLCellValue ToCellValue(object? value) => value switch
    {
        null => Blank.Value,
        string text => text,
        bool flag => flag,
        DateTime date => date,
        DateTimeOffset date => date.UtcDateTime,
        TimeSpan span => span,
        int or long or short or byte or double or float or decimal => Convert.ToDouble(value),
        _ => value.ToString() ?? string.Empty
    };
}

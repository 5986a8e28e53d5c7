// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): typed reads of DataTable rows.
using System.Data;

namespace Prireto.Common.Core.Extensions;

public static class DataRowExtensions
{
    public static List<DataRow> ToList(this DataRowCollection rows) => rows.Cast<DataRow>().ToList();

    public static int GetInteger(this DataRow row, string columnName) => ReadText(row, columnName).ToInteger();

    public static DateTime? GetDateTime(this DataRow row, string columnName) => ReadText(row, columnName).ConvertToNullableDateTime();

    // The text of the column (trimmed); "" when the table has no such column or the value is empty.
    private static string ReadText(DataRow row, string columnName) =>
        row.Table.Columns.Contains(columnName) && row[columnName] is not DBNull
            ? Convert.ToString(row[columnName])?.Trim() ?? string.Empty
            : string.Empty;
}

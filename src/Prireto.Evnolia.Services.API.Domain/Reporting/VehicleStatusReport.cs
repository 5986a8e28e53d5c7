/*
 * Collects an operator's report lines, short lines and build messages in three lists, then turns
 * them into a DataSet with one table for each list plus a one-row header table. The Add overloads
 * only append, and ToDataSet copies the values present when it runs, so lines added afterwards do
 * not appear in a DataSet built earlier.
 */
using System.Data;

namespace Prireto.Evnolia.Services.API.Domain.Reporting;

/// <summary>The equipment status report of an operator: its vehicles' lines and the problems found.</summary>
public class VehicleStatusReport
{
    public string OperatorKey { get; set; } = string.Empty;
    public int OperatorId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime ReportDate { get; set; }
    /// <summary>
    /// The lists are get-only, so their references cannot be replaced, but items can still be
    /// appended through Add or directly.
    /// </summary>
    public List<VehicleStatusReportLine> Lines { get; } = [];
    public List<VehicleStatusReportLineSmall> SmallLines { get; } = [];
    public List<VehicleBuildMessage> Messages { get; } = [];

    public void Add(IEnumerable<VehicleStatusReportLine> lines) => Lines.AddRange(lines);

    public void Add(IEnumerable<VehicleStatusReportLineSmall> lines) => SmallLines.AddRange(lines);

    public void Add(IEnumerable<VehicleBuildMessage> messages) => Messages.AddRange(messages);

    /// <summary>The report as tables "Report" (one row: operator, name, date), "Vehicles", "Vehicle Status" and
    /// "Messages", a column for each property.</summary>
    public DataSet ToDataSet()
    {
        var dataSet = new DataSet(Name);
        // An array of an anonymous type gives the header table the columns OperatorKey,
        // OperatorId, Name and ReportDate through the same reflection path that the lists use.
        dataSet.Tables.Add(ToDataTable("Report", [new { OperatorKey, OperatorId, Name, ReportDate }]));
        dataSet.Tables.Add(ToDataTable("Vehicles", Lines));
        dataSet.Tables.Add(ToDataTable("Vehicle Status", SmallLines));
        dataSet.Tables.Add(ToDataTable("Messages", Messages));
        return dataSet;
    }

    private static DataTable ToDataTable<T>(string name, IEnumerable<T> items)
    {
        var table = new DataTable(name);
        // Each row reads its values from the same properties array that created the columns, so
        // every cell lines up with its column.
        var properties = typeof(T).GetProperties();
        foreach (var property in properties)
        {
            // DataTable columns cannot be typed as Nullable<T>, so an int? or DateTime? property
            // becomes an int or DateTime column, and its nulls are stored as DBNull.
            table.Columns.Add(property.Name, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
        }

        foreach (var item in items)
        {
            // Nulls become DBNull.Value, which a DataTable uses for missing cells; an empty list
            // yields a table that has columns and no rows.
            table.Rows.Add(properties.Select(x => x.GetValue(item) ?? DBNull.Value).ToArray());
        }

        return table;
    }
}

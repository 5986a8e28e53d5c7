/*
 * Locates the system configuration sheet by file, sheet and header row, and names six columns,
 * among them concession, brand and fleet ids.
 */
namespace Prireto.Evnolia.Domain.Settings;

public class SystemConfigInfoSettings
{
    public string FileName { get; set; } = string.Empty;
    public string SheetName { get; set; } = string.Empty;
    public int HeaderRowNumber { get; set; }
    public string ConcessionColumnName { get; set; } = string.Empty;
    public string BrandColumnName { get; set; } = string.Empty;
    public string BrandTypeColumnName { get; set; } = string.Empty;
    public string ServiceTypeColumnName { get; set; } = string.Empty;
    public string BuiltColumnName { get; set; } = string.Empty;
    public string FleetIdsColumnName { get; set; } = string.Empty;
}

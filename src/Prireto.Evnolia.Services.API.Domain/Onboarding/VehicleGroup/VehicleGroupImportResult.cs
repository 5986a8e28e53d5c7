namespace Prireto.Evnolia.Services.API.Domain.Onboarding.VehicleGroup;

public class VehicleGroupImportResult
{
    public bool IsValid { get; set; }
    public List<VehicleGroupImportRowResult> Rows { get; set; } = [];
}

/// <summary>A row of an imported Excel file with its validation errors.</summary>
public class VehicleGroupImportRowResult
{
    public int RowNumber { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public IList<string> Errors { get; set; } = [];
}

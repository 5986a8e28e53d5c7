namespace Prireto.Evnolia.Domain.Public;

/// <summary>The result of validating an uploaded stop properties sheet.</summary>
public class BulkUploadValidationResult
{
    public bool IsValid { get; set; }
    public List<BulkUploadStopExcelData> Data { get; set; } = [];
}

/// <summary>A row of the stop properties sheet: a stop and the ids of its media properties.</summary>
public class BulkUploadStopExcelData
{
    public int RowNumber { get; set; }
    public string StopId { get; set; } = string.Empty;
    public List<string> PropertyIds { get; set; } = [];
    public List<string> Error { get; set; } = [];
}

public class BulkUploadStopUpdateResult
{
    public bool IsSuccess { get; set; }
}

/// <summary>A media property as listed on the asset property sheet.</summary>
public class BulkUploadAssetProperties
{
    public long Id { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

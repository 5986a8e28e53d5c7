/*
 * Shapes for vehicle groups: a request with a required name, a filter, a response with a numeric
 * id, and an export row that holds the id as text.
 */
namespace Prireto.Evnolia.Services.API.Domain.Onboarding.VehicleGroup;

public class VehicleGroupRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

/// <summary>
/// Both filter fields are nullable, so either one can be omitted.
/// </summary>
public class VehicleGroupFilterRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
}

public record VehicleGroupResponse(int Id, string Name, string? Description);

/// <summary>A vehicle group as a row of the Excel export.</summary>
public class VehicleGroupExportResult
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Description { get; set; }
}

/*
 * Holds one vehicle's onboarding values, keyed by the integer VehicleId. Every other field is
 * nullable and starts as null, so consumers must handle absent values.
 */
namespace Prireto.Evnolia.Domain.Asset;

/// <summary>A vehicle's row of the onboarding list (file or API).</summary>
public class VehicleOnboardingData
{
    public int VehicleId { get; set; }
    public DateTime? Date { get; set; }
    public string? Status { get; set; }
    public string? Depo { get; set; }
    public string? ValidatorOk { get; set; }
    public string? ValidatorNok { get; set; }
    public string? R5PackageVersion { get; set; }
    public string? R5IpAddress { get; set; }
    public string? R1PackageVersion { get; set; }
    public string? R1IpAddress { get; set; }
}

namespace Prireto.Evnolia.DataAccess.Domain.Analytic;

/// <summary>The ids of the plays that were stored.</summary>
public class ProofOfPlayCreateResultDto
{
    public IList<string> SuccessIds { get; set; } = [];
}

using System.Text.Json;

namespace Prireto.Evnolia.Domain.Portal;

/// <summary>An entry of the portal's activity log; its properties hold the logged result as JSON.</summary>
public class ActivityLog
{
    public string LogName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string SubjectType { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public JsonDocument Properties { get; set; } = null!;
}

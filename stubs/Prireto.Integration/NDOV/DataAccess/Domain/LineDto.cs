// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): a line of the KV1 timetable.
namespace Prireto.Integration.NDOV.DataAccess.Domain;

public class LineDto
{
    public string DataOwnerCode { get; set; } = string.Empty;
    public string LinePlanningNumber { get; set; } = string.Empty;
    public string LinePublicNumber { get; set; } = string.Empty;
    public string LineName { get; set; } = string.Empty;
    public string TransportType { get; set; } = string.Empty;
    public string LineColor { get; set; } = string.Empty;
    public string LineTextColor { get; set; } = string.Empty;
}

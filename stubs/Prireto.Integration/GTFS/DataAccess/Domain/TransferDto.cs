// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a row of transfers.txt.
namespace Prireto.Integration.GTFS.DataAccess.Domain;

public class TransferDto
{
    public string ToStopId { get; set; } = string.Empty;
    public string? FromRouteId { get; set; }
    public string? ToRouteId { get; set; }
    public string? FromTripId { get; set; }
    public string? ToTripId { get; set; }

    /// <summary>0 recommended, 1 timed, 2 needs <see cref="MinTransferTime"/>, 3 not possible, 4 in-seat, 5 in-seat not allowed.</summary>
    public int TransferType { get; set; }

    /// <summary>Seconds needed to transfer.</summary>
    public int? MinTransferTime { get; set; }
}

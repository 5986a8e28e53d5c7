using Prireto.Evnolia.Domain.AVMS;

namespace Prireto.Evnolia.Services.API.Interfaces;

/// <summary>What generating a vehicle's AVMS XML files yields: the next stop information for the stop announcement.</summary>
public class AvmsXmlFilesResult
{
    public AvmsNextStopInfo? NextStopInfo { get; set; }
}

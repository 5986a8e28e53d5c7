/*
 * Online state for a vehicle's NDOV link and for each of its two VCGs: an int state, plus the last
 * online time, the last offline time and the offline interval, all stored as strings.
 */
namespace Prireto.Evnolia.Services.API.Domain;

/// <summary>When a vehicle was last seen online through NDOV and through its two VCGs.</summary>
public class VehicleNdovStatus
{
    public string VehicleNo { get; set; } = string.Empty;
    /// <summary>
    /// The states are plain ints with no values defined here, and the time fields are strings, so
    /// this type does no date parsing.
    /// </summary>
    public int NdovState { get; set; }
    public int Vcg1State { get; set; }
    public int Vcg2State { get; set; }
    public string LastNdovOnline { get; set; } = string.Empty;
    public string LastNdovOffline { get; set; } = string.Empty;
    public string LastVcg1Online { get; set; } = string.Empty;
    public string LastVcg1Offline { get; set; } = string.Empty;
    public string LastVcg2Online { get; set; } = string.Empty;
    public string LastVcg2Offline { get; set; } = string.Empty;
    public string NdovOfflineInterval { get; set; } = string.Empty;
    public string Vcg1OfflineInterval { get; set; } = string.Empty;
    public string Vcg2OfflineInterval { get; set; } = string.Empty;
}

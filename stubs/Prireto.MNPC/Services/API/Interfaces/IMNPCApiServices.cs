// Stand-in for the maker's library Prireto.MNPC (not served by any registry).
namespace Prireto.MNPC.Services.API.Interfaces;

public interface IMNPCApiServices
{
}

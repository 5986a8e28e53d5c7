// Stand-in for the maker's library Prireto.MNPC (not served by any registry): the MNPC API; nothing here calls a member of it.
using Prireto.MNPC.Services.API.Interfaces;

namespace Prireto.MNPC.Services.API.Services;

public class MNPCApiServices : IMNPCApiServices
{
}

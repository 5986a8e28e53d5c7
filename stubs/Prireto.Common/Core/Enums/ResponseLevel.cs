// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): how a service call ended.
namespace Prireto.Common.Core.Enums;

public enum ResponseLevel
{
    Success,
    Ok = Success,
    Info,
    Warning,
    Error
}

// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): the state of one device in an X status word.
// The number of each member is the code of a hex digit of the word (see XStatusParser).
namespace Prireto.Common.Network.Enumerations;

public enum DeviceStatusType
{
    Ok = 0,
    Warning = 1,
    Alarm = 2,
    Error = 3,
    NotAvailable = 4
}

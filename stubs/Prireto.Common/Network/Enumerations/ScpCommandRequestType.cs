// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): the SCP commands, named by the parameter "ScpCommandRequestType".
namespace Prireto.Common.Network.Enumerations;

public enum ScpCommandRequestType
{
    CopyLocalFiles,
    Download
}

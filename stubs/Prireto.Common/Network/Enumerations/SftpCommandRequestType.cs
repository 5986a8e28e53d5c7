// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): the SFTP commands, named by the parameter "SftpCommandRequestType".
namespace Prireto.Common.Network.Enumerations;

public enum SftpCommandRequestType
{
    CopyLocalFiles
}

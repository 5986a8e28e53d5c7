// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): the SSH commands, named by the parameter "SshCommandType".
namespace Prireto.Common.Network.Enumerations;

public enum SshCommandType
{
    RunShellCommand,
    RunShellCmdAndWait
}

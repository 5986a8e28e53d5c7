// Stand-in for the maker's library Prireto.Common.Core (not served by any registry).
namespace Prireto.Common.Core.Exceptions;

public class CoreConfigurationException : Exception
{
    public CoreConfigurationException(string message) : base(message)
    {
    }
}

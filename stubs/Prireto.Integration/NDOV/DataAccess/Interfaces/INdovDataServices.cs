// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): NDOV data services.
// Registered by AddNdovServices and handed to the import tasks; the services layer calls none of their members.
namespace Prireto.Integration.NDOV.DataAccess.Interfaces;

public interface INdovDataWriteServices
{
}

public interface INdovDataManagementServices
{
}

public interface INdovDataStateServices
{
}

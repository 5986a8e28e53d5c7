// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the NDOV feed services and settings.
using Prireto.Integration.NDOV.Domain;

namespace Prireto.Integration.NDOV.Interfaces;

/// <summary>Downloads the NDOV feeds; the services layer hands it to the import task and calls none of its members.</summary>
public interface INdovServices
{
}

public interface INdovServicesSettingsProvider
{
    NdovServicesSettings Get();
}

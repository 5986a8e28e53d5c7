// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): the Odoo settings.
namespace Prireto.Integration.Odoo.Interfaces;

public interface IOdooConfigurationProvider
{
    OdooConfiguration Get();
}

// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): where Odoo's API answers.
namespace Prireto.Integration.Odoo;

public class OdooConfiguration
{
    /// <summary>The API's base address, e.g. "http://127.0.0.1:8089/odoo" (the file server over stubs/www/odoo).</summary>
    public string BaseUrl { get; set; } = string.Empty;
}

// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): the product categories of Odoo's API; nothing here calls a member of it.
using Prireto.Integration.Odoo.API.Interfaces;

namespace Prireto.Integration.Odoo.API.Services;

public class ProductCategoryApiServices : IProductCategoryApiServices
{
}

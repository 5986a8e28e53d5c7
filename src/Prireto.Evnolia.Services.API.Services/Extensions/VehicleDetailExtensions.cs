/*
 * Copies a vehicle DTO onto a VehicleDetail and rebuilds its product tree, a dictionary from
 * category to module key to product list. UpdateFrom copies the scalar fields and creates or
 * updates the R1/R5 rack entries under "Rack". UpdateFromIncludingProducts then runs
 * UpdateProducts, which routes each incoming product by module name to the typed R5/R1 sections
 * and mirrors it into ProductsbyCategory through UpdateStandardProducts or UpdateTFTProducts.
 * Those two share UpdateIdProperties, which seeds an "ID" property group once per new product, and
 * UpdateProductProperties, which appends property rows grouped by GroupName.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prireto.Evnolia.Services.API.Services.Extensions
{
    public static class VehicleDetailExtensions
    {

        /// <summary>
        /// Mutates thisItem in place. The rack entries receive the raw DTO values, while the scalar
        /// fields get the OrEmpty forms.
        /// </summary>
        public static void UpdateFrom(this VehicleDetail thisItem, VehicleDto dto)
        {
            thisItem.VehicleNo = dto.Id;
            thisItem.AssetTypeId = dto.AssetTypeId;
            thisItem.CommissionDate = dto.CommissionDate;
            thisItem.Name = dto.Name;
            thisItem.LicensePlate = dto.LicensePlate;
            thisItem.Depo = dto.Depo.OrEmpty();
            thisItem.R5IpAddress = dto.R5IpAddress.OrEmpty();
            thisItem.Status = dto.Status.OrEmpty();
            thisItem.ValidatorOk = dto.ValidatorOk.OrEmpty();
            thisItem.ValidatorNok = dto.ValidatorNok.OrEmpty();
            thisItem.R1IpAddress = dto.R1IpAddress.OrEmpty();
            thisItem.R5PackageVersion = dto.R5PackageVersion.OrEmpty();
            thisItem.R1PackageVersion = dto.R1PackageVersion.OrEmpty();

            // Rack entries are touched only when at least one of the four rack fields is non-blank
            // after trimming. For example, R1IpAddress "  " with the others null skips the block
            // entirely and creates no "Rack" category.
            if (!string.IsNullOrEmpty(dto.R1IpAddress?.Trim()) ||
                !string.IsNullOrEmpty(dto.R1PackageVersion?.Trim()) ||
                !string.IsNullOrEmpty(dto.R5IpAddress?.Trim()) ||
                !string.IsNullOrEmpty(dto.R5PackageVersion?.Trim()))
            {

                if (thisItem.ProductsbyCategory == null)
                {
                    thisItem.ProductsbyCategory = new Dictionary<string, IDictionary<string, IList<ProductBase>>>();
                }
                // Reuses an existing "Rack" category so modules already stored under it are kept.
                if (!thisItem.ProductsbyCategory.TryGetValue("Rack", out var rackProductsByModule))
                {
                    rackProductsByModule = new Dictionary<string, IList<ProductBase>>();
                    thisItem.ProductsbyCategory.Add("Rack", rackProductsByModule);
                }

                    if (!string.IsNullOrEmpty(dto.R1IpAddress?.Trim()) || !string.IsNullOrEmpty(dto.R1PackageVersion?.Trim()))
                    {
                        // TryGetValue finds an existing list. Otherwise TryAdd inserts a new list,
                        // assigned in the same expression. The key is known to be absent at that
                        // point, so the block runs in both cases.
                        if (rackProductsByModule.TryGetValue("R1", out var rackProductList) || rackProductsByModule.TryAdd("R1", rackProductList = new List<ProductBase>()))
                        {
                            // The cast yields null for an "R1" entry that is not a RackProduct,
                            // and a new RackProduct is then added next to it.
                            var r1 = rackProductList.FirstOrDefault(x => x.ProductName == "R1") as RackProduct;
                            if (r1 == null)
                            {
                                r1 = new RackProduct { ProductName = "R1" };

                                rackProductList.Add(r1);
                            }

                            // Both values are assigned even when only one was supplied. An IP-only
                            // update therefore also writes the DTO's package version, which may be
                            // null, over the stored one.
                            r1.IPAddress = dto.R1IpAddress;
                            r1.PackageVersion = dto.R1PackageVersion;
                        }
                    }

                    // Independent of the R1 branch, so one call can update both rack modules.
                    if (!string.IsNullOrEmpty(dto.R5IpAddress?.Trim()) || !string.IsNullOrEmpty(dto.R5PackageVersion?.Trim()))
                    {
                        if (rackProductsByModule.TryGetValue("R5", out var rackProductList) || rackProductsByModule.TryAdd("R5", rackProductList = new List<ProductBase>()))
                        {
                            var r5 = rackProductList.FirstOrDefault(x => x.ProductName == "R5") as RackProduct;
                            if (r5 == null)
                            {
                                r5 = new RackProduct { ProductName = "R5" };

                                rackProductList.Add(r5);
                            }

                            r5.IPAddress = dto.R5IpAddress;
                            r5.PackageVersion = dto.R5PackageVersion;
                        }
                    }


            }
        }

        /// <summary>
        /// Scalar and rack fields are copied first, then the product list is applied. r1Slot
        /// decides which "vcg" module is treated as the R1 computer.
        /// </summary>
        public static void UpdateFromIncludingProducts(this VehicleDetail thisItem, VehicleDto dto, IList<ProductTypeDto> productTypes, int r1Slot)
        {
            UpdateFrom(thisItem, dto);
            UpdateProducts(thisItem, dto.Products, productTypes, r1Slot);
        }

        private static void UpdateCommonR5Products(this VehicleDetail thisItem, IList<ProductTypeDto> productTypes, string payload)
        {
            // Takes the first two product types in list order and sorts just those two by Id, so
            // the lower Id becomes the first argument. The list needs at least two entries or the
            // index throws.
            var r5ProductTypes = productTypes.Take(2).OrderBy(x => x.Id).ToList();
            thisItem.R5.UpdateR5Products(r5ProductTypes[0], r5ProductTypes[1], payload);
        }

        private static void UpdateCommonR1Products(this VehicleDetail thisItem, IList<ProductTypeDto> productTypes, string payload)
        {
            // First throws if no type has alias "R1" (case-insensitive). The VGS type is the entry
            // directly after R1 in list order, so R1 being last also throws.
            var r1ProductType = productTypes.First(x => x.Alias.Equals("R1", StringComparison.InvariantCultureIgnoreCase));
            var vgsProductType = productTypes.SkipWhile(x => !x.Equals(r1ProductType)).Skip(1).First();

            // Does nothing when R1 is null. UpdateProducts assigns R1 just before calling this.
            thisItem.R1?.UpdateR1Products(r1ProductType, vgsProductType, payload);
        }

        private static void UpdateProducts(this VehicleDetail thisItem, IList<ProductDto> products, IList<ProductTypeDto> productTypes, int r1Slot)
        {
            // An empty product list leaves the entity untouched, including a null
            // ProductsbyCategory.
            if (!products.Any()) return;

            if (thisItem.ProductsbyCategory == null)
            {
                thisItem.ProductsbyCategory = new Dictionary<string, IDictionary<string, IList<ProductBase>>>();

            }

            // Matches modules starting with "vcg" and ending with the slot number as text. With
            // r1Slot 2, "vcg-2" matches, and so does "VCG-12".
            var r1Product = products.FirstOrDefault(x => x.Module.StartsWith("vcg", StringComparison.InvariantCultureIgnoreCase) && x.Module.EndsWith(r1Slot.ToString()));

            // The R5 section is seeded from the first product's payload, whatever its module.
            UpdateCommonR5Products(thisItem, productTypes, products.First().Payload);
            // Products are handled in module-name order.
            var productsToProcess = products.OrderBy(x => x.Module).ToList();
            if (r1Product != null)
            {
                // R1 is replaced on every call that has an R1 product, dropping earlier R1 data.
                thisItem.R1 = new();
                thisItem.UpdateCommonR1Products(productTypes, r1Product.Payload);

                thisItem.R1.Vcg.UpdateStandardProductWithCpuAndSsdList(r1Product, r1Product.VcgProperties);

                // Removes the R1 product so the loop below does not process it again.
                productsToProcess = productsToProcess.Except(new List<ProductDto> { r1Product }).ToList();
            }

            foreach (var product in productsToProcess)
            {
                var moduleName = product.Module;
                // The first substring match wins. A module containing both "cpu" and "vcg" goes to
                // the cpu branch, and modules matching none of the substrings are skipped.
                if (moduleName.Contains("cpu", StringComparison.InvariantCultureIgnoreCase))
                {
                    thisItem.R5.Cpu.UpdateStandardProductWithCpuAndSsdList(product, product.CpuProperties);
                    UpdateStandardProducts(thisItem, product);
                }
                else if (moduleName.Contains("poe", StringComparison.InvariantCultureIgnoreCase))
                {
                    thisItem.R5.Poe.UpdateStandardProductList(product, product.PoeProperties);
                    UpdateStandardProducts(thisItem, product);
                }
                else if (moduleName.Contains("sys", StringComparison.InvariantCultureIgnoreCase))
                {
                    thisItem.R5.Sys.UpdateStandardProductList(product, product.SysProperties);
                    UpdateStandardProducts(thisItem, product);
                }
                else if (moduleName.Contains("vcg", StringComparison.InvariantCultureIgnoreCase) && !moduleName.EndsWith(r1Slot.ToString()))
                {
                    // Only vcg modules outside the R1 slot reach the R5 Vcg section.
                    thisItem.R5.Vcg.UpdateStandardProductWithCpuAndSsdList(product, product.VcgProperties);
                    UpdateStandardProducts(thisItem, product);
                }

                else if (moduleName.Contains("cam", StringComparison.InvariantCultureIgnoreCase))
                {
                    thisItem.R5.Cameras.UpdateCamProducts(product);
                    UpdateStandardProducts(thisItem, product);
                }
                else if (moduleName.Contains("mon", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Monitors go to the fixed "TFT" category with TftProduct entries instead of
                    // the alias-based categories.
                    thisItem.R5.Tft.UpdateTftProducts(product);
                    UpdateTFTProducts(thisItem, product);
                }
            }
        }

        private static void UpdateTFTProducts(this VehicleDetail thisItem, ProductDto product)
        {
            // The position is the text after "-". For example, "mon-3" gives 3 and module key
            // "TFT-3".
            var position = product.Module.StringAfter("-").ToInteger();

            var moduleName = $"TFT-{position}";
            if (!thisItem.ProductsbyCategory.ContainsKey("TFT"))
            {
                thisItem.ProductsbyCategory.Add("TFT", new Dictionary<string, IList<ProductBase>>());
            }

            var tftProductList = thisItem.ProductsbyCategory["TFT"];
            if (!tftProductList.ContainsKey(moduleName))
            {
                tftProductList.Add(moduleName, new List<ProductBase>());

            }

            // Covers a key that is present but holds a null list.
            if (tftProductList[moduleName] == null)
            {
                tftProductList[moduleName] = new List<ProductBase>();
            }

            var productAlias = product.ProductType.Alias;
            // Matched by exact, case-sensitive alias.
            var foundProduct = tftProductList[moduleName].FirstOrDefault(x => x.ProductName == productAlias);
            if (foundProduct == null)
            {
                // IDs and the ID property group are set only when the product is first created.
                // Later calls reuse it.
                foundProduct = new TftProduct
                {
                    ProductName = product.ProductType.Alias,
                    ProductId = product.Id,
                    ProductTypeId = product.ProductTypeId,
                    Description = product.ProductType.Description
                };

                UpdateIdProperties(foundProduct, product.ProductType, product.Payload);

                tftProductList[moduleName].Add(foundProduct);
            }

            // DEM and DPM rows are appended on every call. Existing rows are not cleared, so
            // repeating an update adds them again.
            var productProperties = new List<ProductPropertyBaseDto>();
            productProperties.AddRange(product.DemProperties);
            productProperties.AddRange(product.DpmProperties);

            UpdateProductProperties(productAlias, foundProduct, productProperties);

        }

        /// <summary>
        /// The category key is the uppercased alias and the module key is alias plus position. For
        /// example, alias "cpu" with module "cpu-1" gives category "CPU" and key "CPU-1".
        /// </summary>
        private static void UpdateStandardProducts(this VehicleDetail thisItem, ProductDto product)
        {
            var position = product.Module.StringAfter("-").ToInteger();

            var productAlias = product.ProductType.Alias.ToUpper();
            var moduleName = $"{productAlias}-{position}";
            if (!thisItem.ProductsbyCategory.ContainsKey(productAlias))
            {
                thisItem.ProductsbyCategory.Add(productAlias, new Dictionary<string, IList<ProductBase>>());
            }

            var standardProductList = thisItem.ProductsbyCategory[productAlias];
            if (!standardProductList.ContainsKey(moduleName))
            {
                standardProductList.Add(moduleName, new List<ProductBase>());

            }

            if (standardProductList[moduleName] == null)
            {
                standardProductList[moduleName] = new List<ProductBase>();
            }

            // Compared case-insensitively because the stored ProductName keeps the alias's
            // original casing.
            var foundProduct = standardProductList[moduleName].FirstOrDefault(x => x.ProductName.Equals(productAlias, StringComparison.InvariantCultureIgnoreCase));
            if (foundProduct == null)
            {
                foundProduct = new ProductBase
                {
                    ProductName = product.ProductType.Alias,
                    Description = product.ProductType.Description
                };

                UpdateIdProperties(foundProduct, product.ProductType, product.Payload);

                standardProductList[moduleName].Add(foundProduct);
            }

            var productProperties = new List<ProductPropertyBaseDto>();
            // Chooses the property source by uppercased alias. Aliases outside these cases and
            // without "vcg" still get a product entry but no property rows.
            switch (productAlias)
            {
                case "SYS":
                    productProperties.AddRange(product.SysProperties);
                    break;
                case "POE":
                    productProperties.AddRange(product.PoeProperties);
                    break;
                case "CPU":
                    productProperties.AddRange(product.CpuProperties);
                    break;
                case "CAM":
                    productProperties.AddRange(product.CamProperties);
                    break;

                default:
                    if (productAlias.Contains("vcg", StringComparison.InvariantCultureIgnoreCase))
                    {
                        productProperties.AddRange(product.VcgProperties);
                    }
                    break;
            }
            if (productProperties.Count > 0)
            {
                UpdateProductProperties(productAlias, foundProduct, productProperties);
            }

        }

        /// <summary>
        /// Each DTO becomes a ProductProperty named after the alias and filled by UpdateFrom. It is
        /// then appended to the list for its GroupName, and missing groups are created on demand.
        /// </summary>
        private static void UpdateProductProperties(string productAlias, ProductBase product, IList<ProductPropertyBaseDto> productProperties)
        {
            foreach (var item in productProperties)
            {
                var propertyData = new ProductProperty
                {
                    Name = productAlias,

                };
                propertyData.UpdateFrom(item);

                if (!product.productProperties.ContainsKey(propertyData.GroupName))
                {
                    product.productProperties.Add(propertyData.GroupName, new List<ProductProperty>());
                }
                product.productProperties[propertyData.GroupName].Add(propertyData);
            }
        }

        /// <summary>
        /// Runs only when no "ID" group exists yet, so repeated updates do not duplicate it. PN,
        /// Code and Alias are always added; SN is added only for a non-empty payload.
        /// </summary>
        private static void UpdateIdProperties(ProductBase product, ProductTypeDto productType, string payload = "")
        {
            if (!product.productProperties.TryGetValue("ID", out var idProperties))
            {
                idProperties = new List<ProductProperty>();
                product.productProperties.Add("ID", idProperties);

                idProperties.Add(new ProductProperty
                {
                    Label = "PN",
                    Name = "product_no",
                    Value = productType.ProductNo.ToString()
                });
                idProperties.Add(new ProductProperty
                {
                    Label = "Code",
                    Name = "code",
                    Value = productType.Code
                });
                idProperties.Add(new ProductProperty
                {
                    Label = "Alias",
                    Name = "alias",
                    Value = productType.Alias
                });

                if (!string.IsNullOrEmpty(payload))
                {
                    // JObject.Parse throws on a payload that is not valid JSON.
                    var jsonObj = JObject.Parse(payload);
                    // A missing "system_settings.rack-id-serial" token gives an empty serial
                    // instead of omitting the SN row.
                    var serialNo = jsonObj.SelectToken("system_settings.rack-id-serial")?.Value<string>() ?? string.Empty;
                    idProperties.Add(new ProductProperty
                    {
                        Label = "SN",
                        Name = "serial_no",
                        Value = serialNo
                    });
                }
            }

        }
    }
}

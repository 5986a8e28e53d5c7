/*
 * Turns device messages and IP camera configurations into product records for one vehicle, each
 * with a list of per-property values read from JSON. Both public methods follow the same path:
 * resolve a product type, create a product that carries the raw payload, then fill the one
 * property list that matches the type's alias. A type is picked first by the product number taken
 * from the serial, then by alias, and otherwise falls back to a new default type.
 */
using System.Text.Json;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.MQTT.Domain;
using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.AppCode;

public class ProductDtoBuilder
{
	private string vehicleId;
	/// <summary>
	/// Searched in list order, so when several types share a product number or alias the first one
	/// wins.
	/// </summary>
	private IReadOnlyList<ProductTypeDto> productTypes;

	public ProductDtoBuilder(string vehicleId, IReadOnlyList<ProductTypeDto> productTypes)
	{
		this.vehicleId = vehicleId;
		this.productTypes = productTypes;
	}

	/// <summary>
	/// 	1. Identify serial group (entity + serial)
	/// 	2. Map each serial to product / product type
	/// 	3. Map payload properties → ProductProperty
	/// </summary>
	public IList<ProductDto> BuildProductsFromMqtt(MTMqttMessage mqttMessage, string vcgRack5Slot)
	{
		var result = new List<ProductDto>();

		var module = mqttMessage.UnitTokenId;

		// A unit id containing "mon" in any case yields two products from the same payload, one
		// DEM and one DPM; every other unit yields a single product.
		if (mqttMessage.UnitTokenId.Contains("mon", StringComparison.InvariantCultureIgnoreCase))
		{
			var demDto = GetMonitor(mqttMessage.PayloadJson, module, true);
			var dpmDto = GetMonitor(mqttMessage.PayloadJson, module,false);

			result.Add(demDto);
			result.Add(dpmDto);
		}
		else
		{
			var typeSerial = mqttMessage.UnitTokenId.StringBefore("-");
			// VCG units are typed by rack slot: a unit id ending in vcgRack5Slot maps to VCG-B,
			// any other to VCG-C.
			if (typeSerial.Equals("vcg", StringComparison.InvariantCultureIgnoreCase))
			{
				typeSerial = module.EndsWith(vcgRack5Slot) ? "VCG-B" : "VCG-C";
			}
			// The document is disposed when the method ends, so source and any element taken from
			// it must not outlive this call.
			using var document	= JsonDocument.Parse(mqttMessage.PayloadJson);
			var source			= document.RootElement;
			var serialNo		= GetSerialNo(source);
			var productNo		= GetProductNo(serialNo);
			// typeSerial is only used when no type carries the product number read from the
			// serial.
			var productType     = GetProductType(productNo, typeSerial);
			var product			= GetProduct(productType.Id, module, mqttMessage.PayloadJson);
			
			UpdateProductProperties(product, productType, source, serialNo);
		
			result.Add(product);
		}
		
		return result;
	}

	private ProductDto GetProduct(int productTypeId, string module, string payload)
	{
		var productDto = new ProductDto
		{
			VehicleId = vehicleId,
			ProductTypeId = productTypeId,
			Module = module,
			Payload = payload
		};
		productDto.SetKindUtc(false);

		return productDto;
	}

	/// <summary>
	/// The serial key follows the alias, so DEM reads system_settings.dem-serial and DPM reads
	/// system_settings.dpm-serial.
	/// </summary>
	private ProductDto GetMonitor(string payload, string module, bool isDem = true)
	{
		using var document = JsonDocument.Parse(payload);
		var source = document.RootElement;
		var productAlias = isDem ? "DEM" : "DPM";
		var serialNo = GetSerialNo(source, productAlias.ToLowerInvariant());
		var productNo = GetProductNo(serialNo);
		var productType = GetProductType(productNo, productAlias);
		var product = GetProduct(productType.Id, module, payload);
			
		UpdateProductProperties(product, productType, source, serialNo);

		return product;
	}

	/// <summary>
	/// The alias does not change inside the loop, so every property of the type lands in the same
	/// list. DEM, CPU, POE and SYS must match exactly, DPM and VCG only need to contain their
	/// token, so VCG-B and VCG-C both go to VcgProperties, and cam or fvc go to CamProperties. Any
	/// other alias, including the fallback "Default", adds nothing.
	/// </summary>
	private void UpdateProductProperties(ProductDto product, ProductTypeDto productType, JsonElement source, string serialNo = null)
	{
		foreach (var typeProperty in productType.Properties)
		{
			var alias = productType.Alias;
			if (alias.Equals("dem", StringComparison.InvariantCultureIgnoreCase))
			{
				product.DemProperties.Add(GetProductProperty<DemPropertyDto>(product, typeProperty, serialNo, source, product.Payload));
			}
			else if (alias.Contains("dpm", StringComparison.InvariantCultureIgnoreCase))
			{
				product.DpmProperties.Add(GetProductProperty<DpmPropertyDto>(product, typeProperty, serialNo, source));
			}
			else if (alias.Equals("cpu", StringComparison.InvariantCultureIgnoreCase))
			{
				product.CpuProperties.Add(GetProductProperty<CpuPropertyDto>(product, typeProperty, serialNo, source, product.Payload));
			}
			else if (alias.Equals("poe", StringComparison.InvariantCultureIgnoreCase))
			{
				product.PoeProperties.Add(GetProductProperty<PoePropertyDto>(product, typeProperty, serialNo, source, product.Payload));
			}
			else if (alias.Equals("sys", StringComparison.InvariantCultureIgnoreCase))
			{
				product.SysProperties.Add(GetProductProperty<SysPropertyDto>(product, typeProperty, serialNo, source, product.Payload));
			}
			else if (alias.Contains("vcg", StringComparison.InvariantCultureIgnoreCase))
			{
				product.VcgProperties.Add(GetProductProperty<VcgPropertyDto>(product, typeProperty, serialNo, source, product.Payload));
			}
			else if (CamAliases.Contains(alias))
			{
				product.CamProperties.Add(GetProductProperty<CamPropertyDto>(product, typeProperty, serialNo, source));
			}
		}
	}

	/// <summary>
	/// Each value row copies the vehicle, type id and module of its product and points to its
	/// definition through ProductTypePropertyId.
	/// </summary>
	private T GetProductProperty<T>(
		ProductDto product,
		ProductTypePropertyDto typeProperty,
		string serialNo,
		JsonElement source,
		string payload = null)

		where T : ProductPropertyBaseDto, new()
	{
		var result = new T
		{
			VehicleId = vehicleId,
			ProductTypeId = product.ProductTypeId,
			Module = product.Module,
			ProductTypePropertyId = typeProperty.Id,
			Value = GetValueFromJson(source, typeProperty, serialNo, payload)
		};
		result.SetKindUtc(false);

		return result;
	}
	
	/// <summary>
	/// The listed names are computed; any other name reads MappedPropertyName1 and, when that gives
	/// null or empty, MappedPropertyName2. Without a first mapping the value is null even when a
	/// second one is set.
	/// </summary>
	private static string GetValueFromJson(JsonElement source, ProductTypePropertyDto property, string serialNo, string payload = null)
	{
		switch (property.Name)
		{
			case "stream1":
				return GetStreamValue(source, "config_stream_rec");

			case "stream2":
				return GetStreamValue(source, "config_stream_remote");

			case "stream3":
				return GetStreamValue(source, "config_stream_tft");
				
			case "serial_no":
				return serialNo;

			case "settings":
				return GetSettings(source);

			case "mnpx_slot":
			{
				var slot = source.GetString("system_status.slot-detect");

				return slot.StringBefore(" ");
			}

			default:
			{
				if (string.IsNullOrEmpty(property.MappedPropertyName1)) return null;

				var result = source.GetString(property.MappedPropertyName1);
				if(string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(property.MappedPropertyName2) )
				{
					result = source.GetString(property.MappedPropertyName2);
				}

				return result;
			}
		}
	}

	/// <summary>
	/// The value is the resolution, then the frame rate, then "FPS": res read as "1280" and fps as
	/// "25" give "1280 25 FPS".
	/// </summary>
	private static string GetStreamValue(JsonElement source, string tokenKey)
	{
		var fps = source.GetIntegerString($"{tokenKey}.fps");
		var rez = source.GetIntegerString($"{tokenKey}.res");

		return $"{rez} {fps} FPS";
	}

	/// <summary>
	/// A product number of 0 from the camera path, or 1 from an empty serial, only matches a type
	/// that carries that number. The alias match uses Contains, and the fallback type is not added
	/// to productTypes.
	/// </summary>
	private ProductTypeDto GetProductType(int productNo, string alias)
	{
		var productType = productTypes.FirstOrDefault(x => x.ProductNo.Equals(productNo));
		if (productType is not null) return productType;

		
		productType = productTypes.FirstOrDefault(x => x.Alias.Contains(alias, StringComparison.InvariantCultureIgnoreCase));
		if (productType is not null) return productType;

		var result = new ProductTypeDto()
		{
			Alias = "Default",
			ProductNo = 1,
		};

		return result;
	}

	private static string GetSerialNo(JsonElement source,  string module = "module")
	{
		var serialNo = source.GetString($"system_settings.{module}-serial");
		return serialNo;
	}

	/// <summary>
	/// A null or empty serial gives 1; otherwise the part before the dash is turned into the number
	/// by ToInteger.
	/// </summary>
	private static int GetProductNo(string serialNo)
	{
		if (string.IsNullOrEmpty(serialNo)) return 1;

		var no = serialNo.StringBefore("-").ToInteger();
		return no;
	}

	/// <summary>
	/// A non-object source gives an empty string. Clone keeps each value valid after its document
	/// is disposed, and a repeated property name keeps the last value.
	/// </summary>
	private static string GetSettings(JsonElement source)
	{
		if (source.ValueKind != JsonValueKind.Object)
		{
			return string.Empty;
		}

		var entries = new Dictionary<string, JsonElement>();
		foreach (var property in source.EnumerateObject()
		                                   .Where(property => property.Name.Contains("settings", StringComparison.OrdinalIgnoreCase)))
		{
			entries[property.Name] = property.Value.Clone();
		}

		return JsonSerializer.Serialize(entries);
	}

	/// <summary>
	/// (Cam, Fvc)
	/// </summary>
	private static readonly HashSet<string> CamAliases = new(StringComparer.InvariantCultureIgnoreCase)
	{
		"cam",
		"fvc"
	};
	
	/// <summary>
	///  Builds one product per entry of the "configs" array of an IP camera configuration.
	///  The product type is resolved by alias: the last entry is the FVC when there is more
	///  than one entry, all others are CAM. The module carries the 1-based config index
	///  ("cam-1", "cam-2", ...).
	/// </summary>
	public IList<ProductDto> BuildProductsFromIpCamConfig(Prireto.Common.Core.Utils.JsonWithDocument wrapper)
	{
		var result = new List<ProductDto>();
		
		// A missing document, a missing configs property or a non-array value returns an empty
		// list.
		if(wrapper.Document == null || !wrapper.Document.RootElement.TryGetProperty("configs", out var configs)
		   || configs.ValueKind != JsonValueKind.Array) return result;

		var count = configs.GetArrayLength();
		for (var i = 0; i < count; i++)
		{
			var source = configs[i];
			var configId = i + 1;
			var productTypeAlias = (i == count - 1 && count > 1) ? "FVC" : "CAM";
			var module = $"cam-{configId}";
			// Product number 0 leaves the alias to decide the type. Properties are read from this
			// single config entry with no serial, so a serial_no property comes out null.
			var productType = GetProductType(productNo: 0, alias: productTypeAlias);
			// Every product stores the whole configuration JSON as its payload, not only its own
			// entry.
			var product	= GetProduct(productType.Id, module, wrapper.Json);

			UpdateProductProperties(product, productType, source);

			result.Add(product);
		}

		return result;
	}
}

/*
 * Merges system configuration rows into one summary per configuration id by adding each row's
 * quantity to the counter for its product kind. Rows with the same ConfigId share one summary
 * object, and the result is sorted by id.
 */
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Domain.Enumerations;
using AppSystemConfiguration = Prireto.Evnolia.Services.API.Domain.Asset.SystemConfiguration;

namespace Prireto.Evnolia.Services.API.Services.AppCode;

public class SystemConfigurationBuilder
{
	private IList<SystemConfigurationDto> dtos;

	public SystemConfigurationBuilder(IList<SystemConfigurationDto> dtos)
	{
		this.dtos = dtos;
	}

	public IList<AppSystemConfiguration> Build()
	{
		// Keyed by ConfigId so that rows for one configuration add up in a single object whatever
		// their order in the list.
		var result = new Dictionary<int, AppSystemConfiguration>();

		foreach (var dto in dtos)
		{
			if (result.TryGetValue(dto.ConfigId, out var config))
			{
				UpdateProperties(config, dto);
			}
			else
			{
				var newConfig = new AppSystemConfiguration
				{
					Id = dto.ConfigId
				};

				UpdateProperties(newConfig, dto);
				result.Add(dto.ConfigId, newConfig);
			}
		}
		return result.Values.OrderBy(x => x.Id).ToList();
	}

	private static void UpdateProperties(AppSystemConfiguration config, SystemConfigurationDto dto)
	{
		// The kind comes from the product type's alias and code. A kind with no case changes no
		// counter, yet a row of that kind still creates the entry for its id when it comes first.
		var kind = ProductTypeClassifier.Classify(dto.ProductType.Alias, dto.ProductType.Code);
		switch (kind)
		{
			case SystemProductKind.Cam:
				config.NumOfCameras += dto.Quantity;
				break;
			case SystemProductKind.Fvc:
				config.NumOfDashCameras += dto.Quantity;
				break;
			case SystemProductKind.Monitor37:
				config.NumOf37InchMonitor += dto.Quantity;
				break;
			case SystemProductKind.Monitor29:
				config.NumOf29InchMonitor += dto.Quantity;
				break;
			case SystemProductKind.Monitor19:
				config.NumOf19InchMonitor += dto.Quantity;
				break;
			case SystemProductKind.Dem:
				config.NumOfDems += dto.Quantity;
				break;
			case SystemProductKind.WifiPassenger:
				config.NumOfWifiPassenger += dto.Quantity;
				break;
			case SystemProductKind.Gateway:
				config.NumOfGateway += dto.Quantity;
				break;
			case SystemProductKind.Vgh:
				config.NumOfVgh += dto.Quantity;
				break;
		}
	}
}

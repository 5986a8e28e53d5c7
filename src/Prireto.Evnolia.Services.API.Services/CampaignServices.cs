/*
 * Builds campaign data for the API layer. Campaign type labels come from the
 * "MappingCampaignTypes" configuration section, with keys adjusted for the current operator and
 * values translated into the requested language. Campaign lists are fetched from the portal data
 * service and copied into lists. The methods share only the injected dependencies and need no
 * particular call order.
 */
using Prireto.Common.Localization.Interfaces;
using Prireto.Evnolia.DataAccess.Domain.Campaign;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Configuration;
namespace Prireto.Evnolia.Services.API.Services;

public class CampaignServices : ICampaignServices
{
    private readonly IOperatorInfoSettingsProvider _operatorInfoSettingsProvider;
    private readonly ILocalizationService _localizationService;
    private readonly IConfiguration _configuration;
    private readonly IEvnoliaPortalDataServices _evnoliaPortalDataServices;
    public CampaignServices(
        IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
        ILocalizationService localizationService,
        IConfiguration configuration,
        IEvnoliaPortalDataServices evnoliaPortalDataServices)
    {
        _operatorInfoSettingsProvider = operatorInfoSettingsProvider;
        _localizationService = localizationService;
        _configuration = configuration;
        _evnoliaPortalDataServices = evnoliaPortalDataServices;
    }
    public Dictionary<string, string> GetCampaignTypes(string lang = "en")
    {
        // The key is lowercased, so substituted keys come out lowercase. A null key gives an empty
        // string, which just removes the placeholder.
        string operatorKey = _operatorInfoSettingsProvider.Get().Key?.ToLower() ?? "";

        // A missing section gives an empty dictionary, so the method returns no entries instead of
        // failing.
        var campaignTypes = _configuration.GetSection("MappingCampaignTypes").Get<Dictionary<string, string>>() ?? new Dictionary<string, string>();

        // For example, key "_operator_bonus" with operator key "Abc" becomes "abcbonus". A null
        // translation keeps the raw value. Keys that collide after substitution make ToDictionary
        // throw.
        var result = campaignTypes.ToDictionary(item => item.Key.Contains("_operator_") ? item.Key.Replace("_operator_", operatorKey) : item.Key, item => _localizationService.Translate(item.Value, lang) ?? item.Value);

        return result;
    }

    public async Task<IList<CampaignDto>> LoadCampaignsByIdsAsync(IList<string> campaignIds)
    {
        var campaigns = await _evnoliaPortalDataServices.LoadCampaignByIdsAsync(campaignIds);
        return campaigns.ToList();
    }

    public async Task<IList<CampaignDto>> LoadAllAsync()
    {
        var campaigns = await _evnoliaPortalDataServices.LoadAllCampaignAsync();
        return campaigns.ToList() ?? new List<CampaignDto>();
    }
}

/*
 * Fetches consist data from an LRV manager HTTP endpoint and reshapes it into three views: a flat
 * vehicle list, train number to ordered LRV list, and LRV id to train number. The public methods
 * build on one another: GetTrainMappedToLrvAsync calls GetLrvListMappedToTrainAsync, which calls
 * GetVehiclesAsync, so each call makes a fresh HTTP request. Failures come back as error Response
 * objects carrying a message rather than as thrown exceptions. Settings are read once in the
 * constructor and reused for every request.
 */
using System.Net.Http.Headers;
using System.Text;
using Prireto.Common.Abstractions.Caching;
using Prireto.Common.Core;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Core.Utils;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services;

public class LRVManagerServices : ILRVManagerServices
{
	private readonly IHttpClientFactory _httpClientFactory;
	/// <summary>
	/// Captured once at construction; BaseUrl, Username and Password are read from it on each
	/// request.
	/// </summary>
	private readonly Prireto.Evnolia.Domain.Settings.LRVManagerSettings _settings;
	private readonly ICacheService _cacheService;
	private readonly ILogger<LRVManagerServices> _logger;
	public LRVManagerServices(
		IHttpClientFactory httpClientFactory,
		ILRVManagerSettingsProvider settingsProvider,
		ICacheService cacheService,
		ILoggerFactory loggerFactory)
	{
		_httpClientFactory = httpClientFactory;
		_cacheService = cacheService;
		_settings = settingsProvider.Get();
		_logger = loggerFactory.CreateLogger<LRVManagerServices>();
	}
	public async Task<Response<List<LRVConsistDataResponse>>> GetVehiclesAsync(CancellationToken cancellationToken = default)
	{
		try
		{
			// An empty BaseUrl stops here, before any request is built.
			if(string.IsNullOrEmpty(_settings.BaseUrl))
			{
				return Response<List<LRVConsistDataResponse>>.Error("URL is empty", nameof(GetVehiclesAsync));
			}

			var json = await GetConsistsJsonAsync(cancellationToken);
			if (string.IsNullOrWhiteSpace(json))
			{
				_logger.LogError("Error LRVManagerServices.GetVehiclesByNamesAsync {exceptionMessage}", "Empty response");
				return Response<List<LRVConsistDataResponse>>.Error("Empty response.", nameof(GetVehiclesAsync));
			}
			// The payload is a JSON object keyed by vehicle id, e.g. {"101": {...}}, so it is read
			// as a dictionary rather than as a list.
			var response = MTJsonConvert.DeserializeObject<Dictionary<string, LRVConsistDataResponse>>(json);

			if (response == null)
			{
				_logger.LogError("Error LRVManagerServices.GetVehiclesByNamesAsync {exceptionMessage}", "Failed to generate response");
				return Response<List<LRVConsistDataResponse>>.Error("Failed to generate response.", nameof(GetVehiclesAsync));
			}
			var list = response.Select(kvp =>
			{
				// The id exists only as the dictionary key, so it is copied onto each item,
				// modifying the deserialized objects in place.
				kvp.Value.VehicleId = kvp.Key;
				return kvp.Value;
			}).ToList();
			return Response<List<LRVConsistDataResponse>>.Success(list, string.Empty, nameof(GetVehiclesAsync));
		}
		catch (OperationCanceledException)
		{
			// Cancellation, including cancellation through the caller's token, is returned as an
			// error Response rather than rethrown.
			_logger.LogWarning("Access consist API URL was too long");
			return Response<List<LRVConsistDataResponse>>.Error("Access consist API was too long", nameof(GetVehiclesAsync));
		}
		catch (Exception ex)
		{
			_logger.LogError("Error LRVManagerServices.GetVehiclesByNamesAsync {exceptionMessage}", ex.Message);
			return Response<List<LRVConsistDataResponse>>.Error(ex.Message, nameof(GetVehiclesAsync));
		}
	}

	public async Task<Response<Dictionary<string, IList<string>>>> GetLrvListMappedToTrainAsync(CancellationToken cancellationToken = default)
	{
		var vehicles = await GetVehiclesAsync(cancellationToken);
		if(!vehicles.IsSuccess)
		{
			return Response<Dictionary<string, IList<string>>>.Error(vehicles.Message, nameof(GetLrvListMappedToTrainAsync));
		}
		var mapped = new Dictionary<string, IList<string>>();

		// A null Value is treated as an empty vehicle list.
		foreach (var vehicle in vehicles.Value ?? [])
		{
			// Vehicles without a consist, a master LRV or a train number are skipped and do not
			// appear in the map.
			if (vehicle.OrderedConsist != null && !string.IsNullOrEmpty(vehicle.MasterLRV) && !string.IsNullOrEmpty(vehicle.TrainNumber))
			{
				var trainNumber = vehicle.TrainNumber.ToInteger().ToString(); // ← drops leading zeros
				// Train numbers that differ only in leading zeros share one key, so a later
				// vehicle overwrites an earlier one.
				mapped[trainNumber] = vehicle.OrderedConsist;
			}
		}
		return Response<Dictionary<string, IList<string>>>.Success(mapped, "", nameof(GetLrvListMappedToTrainAsync));
	}

	public async Task<Response<Dictionary<string, string>>> GetTrainMappedToLrvAsync(CancellationToken cancellationToken = default)
{
	var lrvListResponse = await GetLrvListMappedToTrainAsync(cancellationToken);
	if (!lrvListResponse.IsSuccess)
	{
		return Response<Dictionary<string, string>>.Error(lrvListResponse.Message, nameof(GetTrainMappedToLrvAsync));
	}

	// Lookups by LRV id ignore case; if one LRV id appears in several consists, the train
	// processed last wins.
	var reversed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

	foreach (var (trainNumber, lrvList) in lrvListResponse.Value)
	{
		foreach (var lrvId in lrvList)
		{
			reversed[lrvId] = trainNumber;
		}
	}

	return Response<Dictionary<string, string>>.Success(reversed, "", nameof(GetTrainMappedToLrvAsync));
}

	private async Task<string> GetConsistsJsonAsync(CancellationToken cancellationToken)
	{
		var request = new HttpRequestMessage(HttpMethod.Get, $"{_settings.BaseUrl}/microservices/lrv-manager/consists-prireto");

		// Basic authentication: "username:password" is encoded as ASCII, then Base64, and sent
		// with every request.
		var credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_settings.Username}:{_settings.Password}"));
		request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
		var response = await _httpClientFactory.CreateClient().SendAsync(request, cancellationToken);
		// A non-success status throws HttpRequestException, which GetVehiclesAsync catches and
		// turns into an error Response.
		response.EnsureSuccessStatusCode();
		var json = await response.Content.ReadAsStringAsync(cancellationToken);
		return json;
	}
}

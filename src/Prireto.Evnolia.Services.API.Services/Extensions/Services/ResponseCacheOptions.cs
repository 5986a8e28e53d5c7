using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace Prireto.Evnolia.Services.API.Services.Extensions.Services
{
	/// <summary>
	/// A class that holds the settings for the ResponseCacheOptions.
	/// </summary>
	public sealed class ResponseCacheOptions
	{
		/// <summary>
		/// No default is assigned, so the policy stays null until it is configured.
		/// </summary>
		public JsonNamingPolicy PropertyNamingPolicy { get; set; }
	}
}

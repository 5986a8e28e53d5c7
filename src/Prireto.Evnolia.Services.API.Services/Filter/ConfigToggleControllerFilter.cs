/*
 * Removes controllers and actions from the MVC application model when they carry a
 * ConfigToggleAttribute that configuration does not switch on. OnProvidersExecuted runs after the
 * model is built and walks each controller. A controller that fails IsAllowed is dropped whole;
 * otherwise only its failing actions are dropped. IsAllowed reads the attribute's configuration
 * keys in turn and accepts on the first match.
 */
using Prireto.Evnolia.Services.API.Services.Attribute;

using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.Extensions.Configuration;

namespace Prireto.Evnolia.Services.API.Services.Filter;

public class ConfigToggleControllerFilter : IApplicationModelProvider
{
    private readonly IConfiguration _configuration;

    public ConfigToggleControllerFilter(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public int Order => 0;

    public void OnProvidersExecuting(ApplicationModelProviderContext context)
    {
        // Intentioneel leeg
    }

    public void OnProvidersExecuted(ApplicationModelProviderContext context)
    {
        // ToList snapshots the controllers so that removing one inside the loop does not change
        // the collection being enumerated.
        foreach (var controller in context.Result.Controllers.ToList())
        {
            // Controller-level check
            if (!IsAllowed(controller.Attributes))
            {
                context.Result.Controllers.Remove(controller);
                continue;
            }

            // Action-level
            foreach (var action in controller.Actions
                         .ToList()
                         .Where(action => !IsAllowed(action.Attributes)))
            {
                controller.Actions.Remove(action);
            }
        }
    }

    private bool IsAllowed(IEnumerable<object> attributes)
    {
        var toggle = attributes
            .OfType<ConfigToggleAttribute>()
            .FirstOrDefault();

        if (toggle == null)
            return true; // geen attribuut -> altijd zichtbaar

        // The paths are OR-ed. For example, with paths A and B, where A is unset and B is "true",
        // the element is allowed. Keys missing from configuration are skipped, and if no key
        // matches, the element is hidden.
        foreach (var path in toggle.ConfigPaths)
        {
            var value = _configuration[path];

            if (value == null)
                continue;

            bool match;

            if (toggle.ExpectedValue == null)
            {
                // Without ExpectedValue, the key must parse as boolean true. "True" and "true"
                // pass, while "1" or "yes" fail.
                match = bool.TryParse(value, out var boolValue) && boolValue;
            }
            else
            {
                // With ExpectedValue, its ToString form is compared ignoring case, so an
                // ExpectedValue of 5 matches the configured string "5".
                match = string.Equals(
                    value,
                    toggle.ExpectedValue.ToString(),
                    StringComparison.OrdinalIgnoreCase);
            }

            if (match)
                return true;
        }

        return false;
    }
}

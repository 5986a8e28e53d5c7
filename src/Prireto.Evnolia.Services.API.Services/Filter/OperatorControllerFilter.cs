/*
 * Strips controllers and actions from the MVC application model when their OperatorFilterAttribute
 * does not list the current operator key. The operator settings are read once in the constructor,
 * so the key stays fixed for this instance. OnProvidersExecuted removes a whole controller when it
 * fails IsAllowedForOperator; otherwise it removes only the failing actions.
 */
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Attribute;

using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace Prireto.Evnolia.Services.API.Services.Filter;

public class OperatorControllerFilter : IApplicationModelProvider
{
    private readonly OperatorInfoSettings _settings;

    public OperatorControllerFilter(IOperatorInfoSettingsProvider operatorInfoSettingsProvider)
    {
        _settings = operatorInfoSettingsProvider.Get();
    }

    /// <summary>
    /// This lower Order sorts the provider ahead of providers with higher values, such as
    /// ConfigToggleControllerFilter at 0.
    /// </summary>
    public int Order => -1000;

    public void OnProvidersExecuting(ApplicationModelProviderContext context)
    {
        // Intentionally left empty
    }

    public void OnProvidersExecuted(ApplicationModelProviderContext context)
    {
        // Controllers and actions are copied with ToList before removal, so the live collections
        // are never modified while being enumerated.
        foreach (var controller in context.Result.Controllers.ToList())
        {
            // Controller-level check
            if (!IsAllowedForOperator(controller.Attributes))
            {
                context.Result.Controllers.Remove(controller);
                continue;
            }

            // Action-level
            foreach (var action in controller.Actions
                         .ToList()
                         .Where(action => !IsAllowedForOperator(action.Attributes)))
            {
                controller.Actions.Remove(action);
            }
        }
    }

    private bool IsAllowedForOperator(IEnumerable<object> attributes)
    {
        // Only the first OperatorFilterAttribute counts. The key match ignores case, so
        // AllowedOperators containing "ABC" admits the key "abc".
        var operatorFilter = attributes
            .OfType<OperatorFilterAttribute>()
            .FirstOrDefault();

        // no attribute -> always visible
        return operatorFilter is null || operatorFilter.AllowedOperators.Contains(_settings.Key, StringComparer.OrdinalIgnoreCase);
    }
}

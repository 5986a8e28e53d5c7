/*
 * Removes from the generated OpenAPI document every path whose endpoints the current operator may
 * not see. Apply collects the relative paths of API descriptions that either carry no
 * OperatorFilterAttribute or have one listing the settings key. It then deletes each document path
 * that is not in that set.
 */
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Attribute;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Prireto.Evnolia.Services.API.Services.Filter;

public class OperatorSwaggerFilter : IDocumentFilter
{
    private readonly OperatorInfoSettings _settings;

    public OperatorSwaggerFilter(
        IOperatorInfoSettingsProvider operatorInfoSettingsProvider)
    {
        _settings = operatorInfoSettingsProvider.Get();
    }

    public void Apply(
        OpenApiDocument swaggerDoc,
        DocumentFilterContext context)
    {
        // Every OperatorFilterAttribute in the endpoint metadata is checked, and any one listing
        // the key is enough. Because the set holds path strings, a path stays if any one of its
        // descriptions is allowed.
        var allowedPaths = context.ApiDescriptions
            .Where(desc =>
            {
                var operatorAttributes = desc.ActionDescriptor.EndpointMetadata
                    .OfType<OperatorFilterAttribute>()
                    .ToList();

                // geen attributen -> altijd zichtbaar
                return operatorAttributes.Count <= 0 || operatorAttributes.Any(attr =>
                    attr.AllowedOperators.Contains(_settings.Key, StringComparer.OrdinalIgnoreCase));
            })
            .Select(desc => "/" + desc.RelativePath?.TrimEnd('/'))
            .ToHashSet();

        // The keys to remove are materialised first, so swaggerDoc.Paths is not modified while it
        // is enumerated.
        var pathsToRemove = swaggerDoc.Paths
            .Where(p => !allowedPaths.Contains(p.Key))
            .Select(p => p.Key)
            .ToList();

        foreach (var path in pathsToRemove)
        {
            swaggerDoc.Paths.Remove(path);
        }
    }
}

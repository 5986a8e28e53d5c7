/*
 * Runs the operator and configuration filters outside the web pipeline, with the filter instances
 * taken from the host so their decisions follow the host's configuration. One test builds an
 * application model by hand, passes it through the two model providers, and checks which
 * controllers and actions survive. The other applies the swagger document filter to a hand-built
 * OpenAPI document. The expected results show that the host's operator is VIA and that operator
 * names are matched without regard to case.
 */
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.OpenApi.Models;
using Prireto.Evnolia.Services.API.Services.Attribute;
using Prireto.Evnolia.Services.API.Services.Filter;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Prireto.Evnolia.Tests;

[Collection(HostCollection.Name)]
public class FilterTests(HostFixture host)
{
    /// <summary>
    /// Every controller gets the same four actions. They borrow object's methods only to obtain
    /// MethodInfos: one action has no attribute, one is limited to KCM, one sits behind the NDOV
    /// toggle, and one requires the operator key to equal "via".
    /// </summary>
    private static ControllerModel Controller(string name, params object[] attributes)
    {
        var controller = new ControllerModel(typeof(object).GetTypeInfo(), attributes) { ControllerName = name };
        controller.Actions.Add(new ActionModel(typeof(object).GetMethod(nameof(ToString))!, []) { ActionName = "Plain" });
        controller.Actions.Add(new ActionModel(typeof(object).GetMethod(nameof(GetHashCode))!, [new OperatorFilterAttribute("KCM")]) { ActionName = "KcmOnly" });
        controller.Actions.Add(new ActionModel(typeof(object).GetMethod(nameof(GetType))!, [new ConfigToggleAttribute("OperatorInfoSettings:HasNdovInfo")]) { ActionName = "NdovOnly" });
        // The cast to object selects the constructor that pairs an expected value with the setting
        // key, instead of reading both strings as keys.
        controller.Actions.Add(new ActionModel(typeof(object).GetMethod(nameof(Equals), [typeof(object)])!, [new ConfigToggleAttribute((object)"via", "OperatorInfoSettings:Key")]) { ActionName = "ViaKey" });
        return controller;
    }

    [Fact]
    public void Application_model_filters_drop_what_the_operator_and_settings_do_not_allow()
    {
        // An empty type list is enough, because the controllers are added straight to Result.
        var context = new ApplicationModelProviderContext([]);
        context.Result.Controllers.Add(Controller("Common"));
        context.Result.Controllers.Add(Controller("Kcm", new OperatorFilterAttribute("KCM")));
        // Lower-case names and a two-name list: the controller stays because one listed operator
        // matches, ignoring case.
        context.Result.Controllers.Add(Controller("Via", new OperatorFilterAttribute("kcm", "via")));
        context.Result.Controllers.Add(Controller("Gtfs", new ConfigToggleAttribute("OperatorInfoSettings:Missing", "OperatorInfoSettings:HasGtfsInfo")));

        // Only the two filters under test are picked from the registered providers, and they run
        // in ascending Order.
        foreach (var provider in host.Get<IEnumerable<IApplicationModelProvider>>()
                     .Where(x => x is OperatorControllerFilter or ConfigToggleControllerFilter)
                     .OrderBy(x => x.Order))
        {
            provider.OnProvidersExecuted(context);
        }

        // Kcm is the only controller removed. Gtfs stays even though one of its two keys is absent
        // from configuration.
        Assert.Equal(["Common", "Via", "Gtfs"], context.Result.Controllers.Select(x => x.ControllerName));
        // In every remaining controller the KCM-only and NDOV-toggled actions are dropped, so
        // action filtering applies whatever the controller's own attributes are.
        Assert.All(context.Result.Controllers, controller =>
            Assert.Equal(["Plain", "ViaKey"], controller.Actions.Select(x => x.ActionName)));
    }

    [Fact]
    public void Swagger_filter_removes_paths_of_other_operators()
    {
        // Builds the description the swagger filter reads: a relative path without a leading
        // slash, with the operator attributes as endpoint metadata.
        ApiDescription Api(string path, params object[] metadata) => new()
        {
            RelativePath = path,
            ActionDescriptor = new ActionDescriptor { EndpointMetadata = metadata.ToList() }
        };
        var document = new OpenApiDocument { Paths = new OpenApiPaths() };
        foreach (var path in new[] { "/api/common", "/api/via", "/api/kcm" })
        {
            document.Paths.Add(path, new OpenApiPathItem());
        }
        // Schema generator and repository are null; the descriptions alone are enough for this
        // filter run.
        var context = new DocumentFilterContext(
            [Api("api/common"), Api("api/via/", new OperatorFilterAttribute("VIA")), Api("api/kcm", new OperatorFilterAttribute("KCM"))],
            null, null);

        // ActivatorUtilities creates the filter, resolving its constructor arguments from the
        // host's services.
        ActivatorUtilities.CreateInstance<OperatorSwaggerFilter>(host.Services).Apply(document, context);

        // The description "api/via/" with its trailing slash still keeps "/api/via", so paths are
        // compared with slashes normalised; only "/api/kcm" is removed.
        Assert.Equal(["/api/common", "/api/via"], document.Paths.Keys.OrderBy(x => x));
    }
}

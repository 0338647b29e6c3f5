/*
 * Substitutes the document's version for the {version} placeholder in every path, e.g.
 * /api/{version}/items becomes /api/1/items when Info.Version is "1".
 */
using System.Linq;
using Microsoft.OpenApi.Models;
using Lantenix.Common.ExtensionMethods;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Lantenix.Common.AspNetCore;

public class ReplaceVersionWithExactValueInPathFilter : IDocumentFilter
{
    public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
    {
        // Keys can't be renamed in place, so a new collection is built; two paths that end up the
        // same make Add throw.
        var paths = new OpenApiPaths();
        swaggerDoc
            .Paths
            .Select(pair =>
                (
                    Key: pair.Key.Replace("{version}", swaggerDoc.Info.Version),
                    Value: pair.Value
                )
            )
            .ForEach(
                it => paths.Add(it.Key, it.Value)
            );
        swaggerDoc.Paths = paths;
    }
}

/*
 * Strips the version and api-version parameters from every documented operation, since document
 * paths carry the exact version value instead.
 */
using System.Linq;
using Microsoft.OpenApi.Models;
using Lantenix.Common.ExtensionMethods;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Lantenix.Common.AspNetCore;

public class RemoveVersionParameterFilter : IOperationFilter
{
    private static readonly string[] _parametersToRemove = ["version", "api-version"];
    
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        // The matches are copied to an array first, because removing from the parameter list while
        // enumerating it would fail.
        operation
            .Parameters
            .Where(parameter => _parametersToRemove.Contains(parameter.Name))
            .ToArray()
            .ForEach(parameter =>
                operation.Parameters.Remove(parameter)
            );
    }
}

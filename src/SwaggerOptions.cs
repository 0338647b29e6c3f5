/*
 * Holds the app name and a hook for further generator settings; Empty uses an empty name and
 * leaves the generator options unchanged.
 */
using System;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Lantenix.Common.AspNetCore;

public record SwaggerOptions(
    string ApplicationName,
    Func<SwaggerGenOptions, SwaggerGenOptions> GenOptions
)
{
    public static SwaggerOptions Empty { get; } =
        new SwaggerOptions(
            string.Empty,
            options => options
        );
}

/*
 * The caller's hooks into the security set-up: CORS policy, HSTS and the Content-Security-Policy.
 * Each runs after the library's defaults; Empty changes nothing.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.HttpsPolicy;
using Lantenix.Common.AspNetCore.Csp;

namespace Lantenix.Common.AspNetCore;

public record RecommendedSecurityOptions(
    Action<CorsPolicyBuilder> ConfigureCors,
    Action<HstsOptions> ConfigureHsts,
    Func<CspOptions, CspOptions> ConfigureCsp
)
{
    public static RecommendedSecurityOptions Empty { get; } = new(_ => { }, _ => { }, csp => csp);
}

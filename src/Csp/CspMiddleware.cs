/*
 * Builds the Content-Security-Policy header for each request from the registered options: it adds
 * the request's nonce to the directives chosen by AddNonce, then applies the per-request callback.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Lantenix.Common.AspNetCore.Csp;

public class CspMiddleWare
{
    private readonly RequestDelegate _next;

    public CspMiddleWare(RequestDelegate next)
    {
        _next = next;
    }

    public Task Invoke(HttpContext context, CspNonce nonce, CspOptions options)
    {
        // Record with-expressions yield copies, so the shared singleton options stay unchanged
        // between requests.
        var policy = options;
        if (options.AddNonce.HasFlag(AddNonceType.Default))
            policy = policy with
            {
                Defaults = policy.Defaults.Allow($"'nonce-{nonce.Value}'").BeStrictDynamic()
            };

        if (options.AddNonce.HasFlag(AddNonceType.Styles))
            policy = policy with
            {
                Styles = policy.Styles.Allow($"'nonce-{nonce.Value}'")
            };

        if (options.AddNonce.HasFlag(AddNonceType.Scripts))
            policy = policy with
            {
                Scripts = policy.Scripts.Allow($"'nonce-{nonce.Value}'").BeStrictDynamic()
            };

        // The callback runs after the nonce additions, so it sees them and may change them.
        policy = options.AddPerRequestConfiguration(policy, context.Request);
        context.Response.Headers.Append("Content-Security-Policy", policy.ToString());

        return _next(context);
    }
}

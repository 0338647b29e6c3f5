/*
 * Builds the Content-Security-Policy header for each request from the registered options: it adds
 * the request's nonce to the directives chosen by AddNonce (none when UseCsp was told not to add
 * nonces), then applies the per-request callback.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Lantenix.Common.AspNetCore.Csp;

public class CspMiddleWare
{
    private readonly RequestDelegate _next;
    private readonly bool _addNonce;

    public CspMiddleWare(RequestDelegate next, bool addNonce)
    {
        _next = next;
        _addNonce = addNonce;
    }

    public Task Invoke(HttpContext context, CspNonce nonce, CspOptions options)
    {
        // Record with-expressions yield copies, so the shared singleton options stay unchanged
        // between requests.
        var policy = options;
        var addNonce = _addNonce ? options.AddNonce : AddNonceType.None;
        if (addNonce.HasFlag(AddNonceType.Default))
            policy = policy with
            {
                Defaults = policy.Defaults.Allow($"'nonce-{nonce.Value}'").BeStrictDynamic()
            };

        if (addNonce.HasFlag(AddNonceType.Styles))
            policy = policy with
            {
                Styles = policy.Styles.Allow($"'nonce-{nonce.Value}'")
            };

        if (addNonce.HasFlag(AddNonceType.Scripts))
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

/*
 * Copies each request's nonce into LastKnownNonce, for this request's flow, before passing the
 * request on, so code that is not handed the request, such as the documentation index stream, can
 * read it.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Lantenix.Common.AspNetCore;

public class RegisterLastKnownNonceMiddleware
{
    private readonly RequestDelegate _next;
    private readonly LastKnownNonce _lastKnownNonce;

    public RegisterLastKnownNonceMiddleware(RequestDelegate next, LastKnownNonce lastKnownNonce)
    {
        _next = next;
        _lastKnownNonce = lastKnownNonce;
    }

    public async Task Invoke(HttpContext context, CspNonce nonce)
    {
        _lastKnownNonce.LastKnown = nonce;
        await _next(context);
    }
}

/*
 * Wraps a single byte as a cookie same-site setting: three base values 0, 1 and 2, plus named
 * aliases that copy them, converted to and from byte and to the framework's SameSiteMode through
 * implicit operators. The constructor is private, so values come only from the byte conversion,
 * which accepts any byte, not just 0 to 2.
 */
using Microsoft.AspNetCore.Http;

namespace Lantenix.Common.AspNetCore;

/// <summary>
/// Method to specify SameSite behaviour of a cookie
/// A cookie container also holds information about a cookies wish to be present in subsequent requests to prevent Cross-Site-Request-Forgery.
/// Coockies werden bis jetzt standardmäßig an Anfragen von cross-site uns cross-origin Seiten mitgesendet. Cookies die aus einer coss-site oder cross-origin Anfrage resultieren, dürfen nun nicht mehr übersendet werden.
/// So wird verhindert, das Angeforderte "third-party" cookies mitgesendet werden.
/// </summary>
/// <remarks>
/// See <see href="https://rfc.zeromq.org/spec/47/">here</see>, <see href="https://developer.mozilla.org/en-US/docs/Web/HTTP/Headers/Set-Cookie/SameSite">here</see> and <see href="https://blog.teclead.de/sameSite-wechsel/">here</see> as reference
/// </remarks>
public struct SameSite
{
    /// <summary>
    /// Specifies that the Cookie is sent on all requests on any site
    /// </summary>
    /// <remarks>
    /// The SameSite attriutue should be explizitly steted to SameSite.None, if the cookie was sent on a request of another site
    /// </remarks>
    public static readonly SameSite None = 0;

    /// <summary>
    /// Specifies that the Cookie is only sent when the browser is explicitly requested to the server.
    /// For example, when following a link and when calling a Method.
    /// </summary>
    public static readonly SameSite Lax = 1;

    /// <summary>
    /// Specifies that the cookie is only sent in a first-party context.
    /// </summary>
    public static readonly SameSite Strict = 2;

    /// <summary>
    /// All information needed for an OAuth flow. This is by definition not a `Strict` operation on the first request.
    /// </summary>
    public static readonly SameSite UsesOAuth = Lax;

    /// <summary>
    /// Forms that post to another domain for a redirect to a one-time use page. For example
    /// - PayPal redirecting back to the trade-information of your webshop.
    /// - BankID
    /// </summary>
    public static readonly SameSite UsesPostFormsToRedirect = None;
   /// <summary>
   /// When you neither consume OAuth not consume post forms that redirect to a one time page
   /// </summary>
    public static readonly SameSite MostSecure = Strict;

    /// <summary>
    /// A default-initialised struct has this byte at 0, so default(SameSite) or an unset field
    /// behaves as None.
    /// </summary>
    private readonly byte _value;

    /// <summary>
    /// Stores the byte unchanged, with no range check.
    /// </summary>
    private SameSite(byte value)
    {
        _value = value;
    }

    /// <summary>
    /// Converts <see cref="SameSite"/> into a byte
    /// <returns>a byte representing the value</returns>
    /// </summary>
    public static implicit operator byte(SameSite instance)
    {
        // Returns the raw stored byte, so an alias such as UsesOAuth yields the same 1 as Lax.
        return instance._value;
    }

    /// <summary>
    /// Converts <see cref="SameSite"/> into Microsofts SamesiteMode
    /// <returns>Microsofts SameSiteMode for the cookie</returns>
    /// </summary>
    public static implicit operator SameSiteMode(SameSite instance)
    {
        // 0, 1 and 2 map to None, Lax and Strict; any other byte, for example a 7 converted in,
        // falls back to Strict rather than failing.
        return instance._value switch
        {
            0 => SameSiteMode.None,
            1 => SameSiteMode.Lax,
            2 => SameSiteMode.Strict,
            _ => SameSiteMode.Strict
        };
    }

    /// <summary>
    /// Converts <see cref="byte"/> into a <see cref="SameSite"/>
    /// <returns>the corrsesponding <see cref="SameSite"/> value</returns>
    /// </summary>
    public static implicit operator SameSite(byte value)
    {
        // The static fields such as None = 0 are built through this conversion: the constant
        // literal becomes a byte and then a SameSite.
        return new(value);
    }
}

/*
 * Holds the source list for each policy directive, which nonces to add and a per-request callback,
 * and renders them all as one header value.
 */
using System;
using Microsoft.AspNetCore.Http;
using Lantenix.Common.ExtensionMethods;

namespace Lantenix.Common.AspNetCore.Csp;

public record CspOptions(
    CspSources Defaults,
    CspSources Scripts,
    CspSources Styles,
    CspSources Images,
    CspSources Fonts,
    CspSources Media,
    CspSources Objects,
    CspSources FrameAncestors,
    CspSources Connects,
    CspSources Manifests,
    CspSources BaseUris,
    AddNonceType AddNonce,
    Func<CspOptions, HttpRequest, CspOptions> AddPerRequestConfiguration
)
{
    /// <summary>
    /// The starting point for AddCsp: every list is empty, AddNonce is All, and the callback
    /// returns the policy unchanged.
    /// </summary>
    public static CspOptions Empty { get; } = new CspOptions(
        Defaults: CspSources.Empty,
        Scripts: CspSources.Empty,
        Styles: CspSources.Empty,
        Images: CspSources.Empty,
        Fonts: CspSources.Empty,
        Media: CspSources.Empty,
        Objects: CspSources.Empty,
        FrameAncestors: CspSources.Empty,
        Connects: CspSources.Empty,
        Manifests: CspSources.Empty,
        BaseUris: CspSources.Empty,
        AddNonce: AddNonceType.All,
        (options, _) => options
    );

    /// <summary>
    /// Always emits all eleven directives, even empty ones, joined with "; " in this fixed order,
    /// e.g. "default-src ...; script-src ...; ...; media-src ...".
    /// </summary>
    public override string ToString()
    {
        return new[]
        {
            $"default-src {Defaults}",
            $"script-src {Scripts}",
            $"style-src {Styles}",
            $"img-src {Images}",
            $"font-src {Fonts}",
            $"object-src {Objects}",
            $"connect-src {Connects}",
            $"manifest-src {Manifests}",
            $"frame-ancestors {FrameAncestors}",
            $"base-uri {BaseUris}",
            $"media-src {Media}"
        }.Join("; ");
    }
}

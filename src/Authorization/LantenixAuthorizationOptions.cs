/*
 * Holds sign-in settings that must be built in a fixed order. Empty exposes only
 * IRequireAuthority, whose methods return IRequireClientSecret, and that interface's method
 * returns the full record. The step methods are explicit interface implementations, so they can
 * only be reached through those interfaces. Each step returns a copy made with a with-expression.
 * Empty starts with no-op customization callbacks and a deferred authority that resolves to an
 * empty string.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;

namespace Lantenix.Common.AspNetCore.Authorization;

public record LantenixAuthorizationOptions(
  string? Authority,
  string ClientSecret,
  string? ClientId,
  Action<AuthenticationOptions> CustomAuthenticationOptions,
  Action<CookieAuthenticationOptions> CustomCookieAuthenticationOptions,
  Action<OpenIdConnectOptions> CustomOpenIdConnectOptions,
  Func<IServiceProvider, Task<string>> DeferredAuthority
) : IRequireClientSecret, IRequireAuthority
{
  public const string AuthenticationScheme = "Lantenix";
  public const string ChallengeScheme = "Lantenix-oidc";

  public static IRequireAuthority Empty { get; } = new LantenixAuthorizationOptions(
    null,
    string.Empty,
    null,
    _ =>
    {
    },
    _ =>
    {
    },
    _ =>
    {
    },
    _ => Task.FromResult(string.Empty)
  );

  IRequireClientSecret IRequireAuthority.WithAuthority(string authority)
  {
    return this with {Authority = authority};
  }

  IRequireClientSecret IRequireAuthority.WithDeferredAuthority(Func<IServiceProvider, Task<string>> authority)
  {
    return this with {DeferredAuthority = authority};
  }

  LantenixAuthorizationOptions IRequireClientSecret.WithClientSecret(string clientSecret)
  {
    return this with {ClientSecret = clientSecret};
  }
}

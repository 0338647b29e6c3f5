/*
 * STAND-IN for Duende.AccessTokenManagement.OpenIdConnect, which the package registry here does not
 * serve. It holds only the member the library calls. The real package manages the signed-in user's
 * own access tokens; the library never asks for one (its identity-server calls use the
 * client-credentials token from Duende.AccessTokenManagement), so this registers nothing and hands
 * the collection on for that registration.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Duende.AccessTokenManagement.OpenIdConnect;

public static class OpenIdConnectTokenManagementExtensions
{
    public static IServiceCollection AddOpenIdConnectAccessTokenManagement(this IServiceCollection services) =>
        services;
}

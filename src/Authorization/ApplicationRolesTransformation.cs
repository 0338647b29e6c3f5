/*
 * Adds application roles to a signed-in principal. It reads the principal's role claims and looks
 * up each role's application roles through IdSrvClient, using a per-role cache. It merges the
 * distinct results and attaches them as an extra identity that carries a stamp claim. The
 * principal is returned unchanged when it is already stamped, has no role claims, or the lookups
 * give nothing.
 */
using System.Security.Claims;
using LazyCache;
using Microsoft.AspNetCore.Authentication;
using Lantenix.Common.ExtensionMethods;
using Lantenix.Common.Logging;
using Lantenix.Common.Utilities;

namespace Lantenix.Common.AspNetCore.Authorization;

public class ApplicationRolesTransformation : IClaimsTransformation
{
  private const string StampClaimType = "AddedApplicationRoles";
  private readonly ILog _log;
  private IdSrvClient _idSrv;
  private IAppCache _cache;
  private ISerializeToHumanReadable _serializeToHumanReadable;
  private ITimeProvider _timeProvider;

  public ApplicationRolesTransformation(IdSrvClient idSrv, IAppCache cache, ILog log,
    ISerializeToHumanReadable serializeToHumanReadable, ITimeProvider timeProvider)
  {
    _idSrv = idSrv;
    _cache = cache;
    _serializeToHumanReadable = serializeToHumanReadable;
    _timeProvider = timeProvider;
    _log = log.For<ApplicationRolesTransformation>();
  }

  public async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
  {
    // ASP.NET Core may run claims transformations more than once, and the stamp stops a second
    // identity from being added.
    if (principal.HasClaim(claim => claim.Type == StampClaimType))
    {
      _log.This(() => "ApplicationRoles already added. Returning principle as is").Debug().Ignore();
      return principal;
    }

    var rolesInPrinciple =
      principal.FindAll(ClaimTypes.Role)
        .Select(claim => claim.Value)
        .ToArray();
    if (!rolesInPrinciple.Any())
    {
      _log
        .This(() =>
          "Principal contains no roles, current claims: " +
          _serializeToHumanReadable.Serialize(principal.Claims.Select(claim => new {claim.Type, claim.Value})))
        .Warning().Ignore();
      return principal;
    }

    // Roles are looked up concurrently and cached under applicationroles_{role}, for example
    // applicationroles_admin. An empty list from a failed token check is cached as well.
    var applicationRolesPerRole = await Task.WhenAll(
      rolesInPrinciple.Select(async role =>
        await _cache.GetOrAddAsync(
          $"applicationroles_{role}",
          async () =>
            (await _idSrv.GetApplicationRoleClaimsAsync(role))
            .With(roles =>
              _log
                .This(() =>
                  $"Applicationrole retrieved due to cachemisshit for {role}->{_serializeToHumanReadable.Serialize(roles)} ")
                .Trace().Ignore())
        )
      )
    );

    // For example, admin giving [read, write] and user giving [read] merge to [read, write].
    var applicationRoles = applicationRolesPerRole.SelectMany(collection => collection).Distinct().ToArray();
    if (!applicationRoles.Any())
    {
      _log
        .This(() => $"No applicationrole for these roles {_serializeToHumanReadable.Serialize(rolesInPrinciple)}")
        .Information().Ignore();
      return principal;
    }

    _log
      .This(() =>
        $"Adding applicationroles {_serializeToHumanReadable.Serialize(new {userroles = rolesInPrinciple, applicationRoles})}")
      .Trace().Ignore();

    // The short role type matches the role type given to the new identity, so IsInRole finds these
    // claims. The stamp holds the current time in sortable format.
    var claims = applicationRoles.Select(applicationRole => new Claim("role", applicationRole))
      .Append(new(StampClaimType, _timeProvider.Get().ToString("s"))).ToArray();
    principal.AddIdentity(new(claims, LantenixAuthorizationOptions.AuthenticationScheme, "sub", "role"));
    return principal;
  }
}

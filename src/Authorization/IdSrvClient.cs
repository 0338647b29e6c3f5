/*
 * Gets a user role's application roles from the identity server. It GETs /applicationroles/{role}
 * relative to the HttpClient's base address, treats the body as a JWT and validates it with the
 * injected parameters. It then returns the token's scope claim values. A non-success status
 * throws, and an invalid token gives an empty array.
 */
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using Lantenix.Common.ExtensionMethods;
using Lantenix.Common.Logging;

namespace Lantenix.Common.AspNetCore.Authorization;

public class IdSrvClient
{
  private readonly HttpClient _httpClient;
  private readonly JwtSecurityTokenHandler _jwtSecurityTokenHandler;
  private readonly TokenValidationParameters _tokenValidationParameters;
  private readonly ILog _log;

  public IdSrvClient(
    HttpClient httpClient,
    JwtSecurityTokenHandler jwtSecurityTokenHandler,
    TokenValidationParameters tokenValidationParameters,
    ILog log)
  {
    _httpClient = httpClient;
    _jwtSecurityTokenHandler = jwtSecurityTokenHandler;
    _tokenValidationParameters = tokenValidationParameters;
    _log = log.For(this);
  }

  public async Task<IReadOnlyCollection<string>> GetApplicationRoleClaimsAsync(string userrole)
  {
    var content = await (await _httpClient.GetAsync($"/applicationroles/{userrole}")).EnsureSuccessStatusCode()
      .Content.ReadAsStringAsync();
    var result = await _jwtSecurityTokenHandler.ValidateTokenAsync(content, _tokenValidationParameters);
    if (!result.IsValid)
    {
      _log.This(() => $"Token validation failed, {result.Exception}").Warning().Ignore();
    }

    // Each scope claim is one application role, and duplicates are not removed here.
    return result.IsValid ? result.ClaimsIdentity.FindAll("scope").Select(claim => claim.Value).ToArray() : Array.Empty<string>();
  }
}

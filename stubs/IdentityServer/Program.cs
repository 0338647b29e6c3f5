/*
 * STAND-IN for the identity server, a sign-in host this machine lacks. It serves only what the
 * library calls, over HTTPS on localhost: discovery and its key set (an RSA key made at start), an
 * authorize endpoint that signs in the one user from its settings in place of a login page, a
 * token endpoint for the code flow with PKCE and for client credentials, and each user role's
 * application roles as a signed JWT. Client, user and role map come from appsettings.json.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration;
var clientId = settings["Client:Id"]!;
var clientSecret = settings["Client:Secret"]!;
var key = new RsaSecurityKey(RSA.Create(2048)) {KeyId = Guid.NewGuid().ToString("N")};
var signing = new SigningCredentials(key, SecurityAlgorithms.RsaSha256);
var tokenHandler = new JsonWebTokenHandler();
var codes = new ConcurrentDictionary<string, (string Challenge, string? Nonce, string RedirectUri)>();
var accessTokenScopes = new ConcurrentDictionary<string, string>();

var app = builder.Build();

string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}";
string NewHandle() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
IResult Error(string error, int status = 400) => Results.Json(new {error}, statusCode: status);

string SignedToken(HttpRequest request, IEnumerable<Claim> claims) =>
  tokenHandler.CreateToken(new SecurityTokenDescriptor
  {
    Issuer = Issuer(request),
    Audience = clientId,
    Subject = new ClaimsIdentity(claims),
    Expires = DateTime.UtcNow.AddMinutes(5),
    SigningCredentials = signing
  });

string IssueAccessToken(string scope)
{
  var token = NewHandle();
  accessTokenScopes[token] = scope;
  return token;
}

app.MapGet("/.well-known/openid-configuration", (HttpRequest request) => Results.Json(new Dictionary<string, string>
{
  ["issuer"] = Issuer(request),
  ["authorization_endpoint"] = Issuer(request) + "/connect/authorize",
  ["token_endpoint"] = Issuer(request) + "/connect/token",
  ["jwks_uri"] = Issuer(request) + "/.well-known/jwks"
}));

app.MapGet("/.well-known/jwks", () =>
{
  var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(key);
  return Results.Json(new {keys = new[] {new {kty = jwk.Kty, use = "sig", alg = SecurityAlgorithms.RsaSha256, kid = jwk.Kid, n = jwk.N, e = jwk.E}}});
});

// Signs in the configured user at once and posts code and state back to the redirect URI.
app.MapGet("/connect/authorize", (HttpRequest request) =>
{
  var query = request.Query;
  string? redirectUri = query["redirect_uri"], challenge = query["code_challenge"];
  if (query["client_id"] != clientId || query["response_type"] != "code" || redirectUri == null ||
      query["code_challenge_method"] != "S256" || string.IsNullOrEmpty(challenge))
    return Error("invalid_request");

  var code = NewHandle();
  codes[code] = (challenge, query["nonce"], redirectUri);
  var answer = new Dictionary<string, string?> {["code"] = code, ["state"] = query["state"]};
  var html = HtmlEncoder.Default;
  var inputs = string.Concat(answer.Where(field => field.Value != null).Select(field =>
    $"<input type=\"hidden\" name=\"{field.Key}\" value=\"{html.Encode(field.Value!)}\"/>"));
  return Results.Content(
    $"<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"{html.Encode(redirectUri)}\">" +
    $"{inputs}<noscript><button>Continue</button></noscript></form></body></html>", "text/html");
});

app.MapPost("/connect/token", async (HttpRequest request) =>
{
  var form = await request.ReadFormAsync();
  string? id = form["client_id"], secret = form["client_secret"];
  var authorization = request.Headers.Authorization.ToString();
  if (authorization.StartsWith("Basic "))
  {
    var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])).Split(':', 2);
    (id, secret) = (WebUtility.UrlDecode(pair[0]), WebUtility.UrlDecode(pair.ElementAtOrDefault(1)));
  }

  if (id != clientId || secret != clientSecret)
    return Error("invalid_client", 401);

  switch (form["grant_type"])
  {
    case "authorization_code":
      var verifier = form["code_verifier"].ToString();
      if (!codes.TryRemove(form["code"].ToString(), out var grant) || grant.RedirectUri != form["redirect_uri"] ||
          Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != grant.Challenge)
        return Error("invalid_grant");

      var claims = new List<Claim> {new("sub", settings["User:Sub"]!)};
      claims.AddRange(settings.GetSection("User:Roles").Get<string[]>()!.Select(role => new Claim("role", role)));
      if (grant.Nonce != null)
        claims.Add(new Claim("nonce", grant.Nonce));
      return Results.Json(new
      {
        id_token = SignedToken(request, claims),
        access_token = IssueAccessToken("openid"),
        token_type = "Bearer",
        expires_in = 300
      });
    case "client_credentials":
      return Results.Json(new
      {
        access_token = IssueAccessToken("IdentityServerApi"),
        token_type = "Bearer",
        expires_in = 300,
        scope = "IdentityServerApi"
      });
    default:
      return Error("unsupported_grant_type");
  }
});

// One scope claim for each application role that the settings map to the user role.
app.MapGet("/applicationroles/{role}", (string role, HttpRequest request) =>
{
  var authorization = request.Headers.Authorization.ToString();
  if (!authorization.StartsWith("Bearer ") || accessTokenScopes.GetValueOrDefault(authorization[7..]) != "IdentityServerApi")
    return Results.Unauthorized();

  var applicationRoles = settings.GetSection($"ApplicationRoles:{role}").Get<string[]>() ?? [];
  return Results.Text(SignedToken(request, applicationRoles.Select(applicationRole => new Claim("scope", applicationRole))));
});

app.Run();

/*
 * A service set up through AddForRecommendedOrder and UseRecommendedOrder: JSON controllers, security
 * headers, HSTS, redirection and cookies, the CSP with its nonce, CORS, compression and the
 * versioned API documents with their UI.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Lantenix.Common.AspNetCore.Csp;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lantenix.Common.AspNetCore.Tests;

public class RecommendedOrderTests
{
  private static string Csp(HttpResponseMessage response) =>
    response.Headers.GetValues("Content-Security-Policy").Single();

  private static string Directive(string csp, string name) =>
    csp.Split("; ").Single(directive => directive.StartsWith(name + " "));

  [Fact]
  public async Task ControllersAnswerNewtonsoftJsonWithEnumsAsStringsAndRefuseOtherBodies()
  {
    await using var app = await Service.StartAsync();
    var client = app.Client();

    Assert.Equal("{\"colour\":\"Green\",\"steps\":null}", await client.GetStringAsync("api/1/things"));
    var refused = await client.PostAsync("api/1/things", new StringContent("{}", Encoding.UTF8, "text/plain"));
    Assert.Equal(HttpStatusCode.UnsupportedMediaType, refused.StatusCode);
  }

  [Fact]
  public async Task EveryResponseCarriesTheSecurityHeadersAndHstsOnHttps()
  {
    await using var app = await Service.StartAsync();

    var response = await app.Client().GetAsync("api/1/things");

    Assert.Equal("strict-origin-when-cross-origin", response.Headers.GetValues("Referrer-Policy").Single());
    Assert.Equal("nosniff", response.Headers.GetValues("X-Content-Type-Options").Single());
    Assert.Equal("SAMEORIGIN", response.Headers.GetValues("X-Frame-Options").Single());
    Assert.Equal("require-corp", response.Headers.GetValues("Cross-Origin-Embedder-Policy").Single());
    Assert.Equal("same-origin", response.Headers.GetValues("Cross-Origin-Resource-Policy").Single());
    Assert.Equal("same-origin", response.Headers.GetValues("Cross-Origin-Opener-Policy").Single());
    Assert.Equal("max-age=7776000; includeSubDomains; preload",
      response.Headers.GetValues("Strict-Transport-Security").Single());
  }

  [Fact]
  public async Task HttpIsRedirectedToHttpsUnlessSwitchedOff()
  {
    await using var redirecting = await Service.StartAsync();
    await using var plain = await Service.StartAsync(use: o => o with {UseHttpsRedirection = false});

    var redirected = await redirecting.Client("http://app.test/").GetAsync("api/1/things");
    Assert.Equal(HttpStatusCode.TemporaryRedirect, redirected.StatusCode);
    Assert.Equal("https://app.test/api/1/things", redirected.Headers.Location!.ToString());
    Assert.Equal(HttpStatusCode.OK, (await plain.Client("http://app.test/").GetAsync("api/1/things")).StatusCode);
  }

  [Fact]
  public async Task CookiesAreSecureHttpOnlyAndAtLeastTheMinimumSameSite()
  {
    await using var strict = await Service.StartAsync();
    await using var oAuth = await Service.StartAsync(use: o => o with {MinimumSameSite = SameSite.UsesOAuth});

    var strictCookie = (await strict.Client().GetAsync("cookie")).Headers.GetValues("Set-Cookie").Single();
    var oAuthCookie = (await oAuth.Client().GetAsync("cookie")).Headers.GetValues("Set-Cookie").Single();

    Assert.Equal("session=1; path=/; secure; samesite=strict; httponly", strictCookie);
    Assert.Contains("samesite=lax", oAuthCookie);
  }

  [Fact]
  public void SameSiteConvertsToTheFrameworkModeAndFallsBackToStrict()
  {
    Assert.Equal(SameSiteMode.None, (SameSiteMode)SameSite.UsesPostFormsToRedirect);
    Assert.Equal(SameSiteMode.Strict, (SameSiteMode)(SameSite)(byte)7);
  }

  [Fact]
  public async Task CspHasAFreshNonceEachRequestBesideTheBaselineAndTrustedLocation()
  {
    await using var app = await Service.StartAsync();
    var client = app.Client();

    var first = Csp(await client.GetAsync("api/1/things"));
    var second = Csp(await client.GetAsync("api/1/things"));

    var nonce = Regex.Match(first, "'nonce-([^']+)'").Groups[1].Value;
    Assert.DoesNotContain(nonce, second);
    Assert.Equal($"default-src 'self' 'nonce-{nonce}' 'strict-dynamic'; " +
                 $"script-src 'self' https://cdn.test 'nonce-{nonce}' 'strict-dynamic'; " +
                 $"style-src 'self' https://cdn.test 'nonce-{nonce}'; img-src 'self' https://cdn.test; " +
                 "font-src 'self' https://cdn.test; object-src 'none' https://cdn.test; " +
                 "connect-src 'self' https://cdn.test; manifest-src 'self' https://cdn.test; " +
                 "frame-ancestors 'none'; base-uri 'self'; media-src 'self'", first);
  }

  [Fact]
  public async Task NonceGoesOnlyIntoTheDirectivesThatAddNoncePicks()
  {
    await using var app = await Service.StartAsync(o => o.WithRecommendedSecurityOptions(s => s with
    {
      ConfigureCsp = csp => csp with {AddNonce = AddNonceType.ExceptStyles}
    }));

    var csp = Csp(await app.Client().GetAsync("api/1/things"));

    Assert.Contains("'nonce-", Directive(csp, "default-src"));
    Assert.Contains("'nonce-", Directive(csp, "script-src"));
    Assert.DoesNotContain("'nonce-", Directive(csp, "style-src"));

    // UseCsp(false) adds no nonce, whatever AddNonce says.
    var builder = WebApplication.CreateBuilder();
    builder.WebHost.UseTestServer();
    builder.Services.AddScoped<CspNonce>().AddCsp(options => options);
    await using var withoutNonce = builder.Build();
    withoutNonce.UseCsp(false);
    withoutNonce.MapGet("/", () => "");
    await withoutNonce.StartAsync();
    Assert.DoesNotContain("'nonce-", Csp(await withoutNonce.Client().GetAsync("/")));
  }

  [Fact]
  public async Task CallerHooksRunAfterTheDefaults()
  {
    await using var app = await Service.StartAsync(o => o
      .WithJsonOptions(json => json.Converters.Clear())
      .WithRecommendedSecurityOptions(s => s with
      {
        ConfigureHsts = hsts => hsts.MaxAge = TimeSpan.FromDays(1),
        ConfigureCors = cors => cors.AllowCredentials(),
        ConfigureCsp = csp => csp with {Media = csp.Media.Allow("https://media.test")}
      }));
    var request = new HttpRequestMessage(HttpMethod.Get, "api/1/things") {Headers = {{"Origin", Service.TrustedLocation}}};

    var response = await app.Client().SendAsync(request);

    Assert.Equal("{\"colour\":1,\"steps\":null}", await response.Content.ReadAsStringAsync());
    Assert.Equal("max-age=86400; includeSubDomains; preload",
      response.Headers.GetValues("Strict-Transport-Security").Single());
    Assert.Equal(Service.TrustedLocation, response.Headers.GetValues("Access-Control-Allow-Origin").Single());
    Assert.Equal("true", response.Headers.GetValues("Access-Control-Allow-Credentials").Single());
    Assert.Equal("media-src 'self' https://media.test", Directive(Csp(response), "media-src"));
  }

  [Fact]
  public async Task CorsAllowsOnlyTheTrustedLocations()
  {
    await using var app = await Service.StartAsync();
    var client = app.Client();
    HttpRequestMessage From(string origin) =>
      new(HttpMethod.Get, "api/1/things") {Headers = {{"Origin", origin}}};

    var trusted = await client.SendAsync(From(Service.TrustedLocation));
    var other = await client.SendAsync(From("https://other.test"));

    Assert.Equal(Service.TrustedLocation, trusted.Headers.GetValues("Access-Control-Allow-Origin").Single());
    Assert.False(other.Headers.Contains("Access-Control-Allow-Origin"));
  }

  [Fact]
  public async Task HttpsResponsesAreGzippedForClientsThatAcceptIt()
  {
    await using var app = await Service.StartAsync();
    var client = app.Client();
    client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));

    var response = await client.GetAsync("api/1/things");

    Assert.Equal("gzip", response.Content.Headers.ContentEncoding.Single());
  }

  [Fact]
  public async Task EachApiVersionHasADocumentWithVersionFilledInAndMethodNamesAsEnum()
  {
    await using var app = await Service.StartAsync();

    var document = JsonNode.Parse(await app.Client().GetStringAsync("swagger/v1/swagger.json"))!;

    Assert.Equal("Tests API 1.0", (string?)document["info"]!["title"]);
    var path = document["paths"]!["/api/1.0/things"]!;
    Assert.Null(path["get"]!["parameters"]);
    var schemas = document["components"]!["schemas"]!;
    Assert.NotNull(schemas["Lantenix.Common.AspNetCore.Tests.Thing"]);
    var steps = schemas["Lantenix.Common.AspNetCore.Tests.Steps"]!;
    Assert.Equal("string", (string?)steps["type"]);
    Assert.Contains("Begin", steps["enum"]!.AsArray().Select(name => (string?)name));
  }

  [Fact]
  public async Task SwaggerUiTagsCarryTheNonceOfTheirCspWhichAllowsDataImagesThereOnly()
  {
    await using var app = await Service.StartAsync();
    var client = app.Client();

    var page = await client.GetAsync("swagger/index.html");
    var html = await page.Content.ReadAsStringAsync();
    var csp = Csp(page);

    var nonce = Regex.Match(csp, "'nonce-([^']+)'").Groups[1].Value;
    var tags = Regex.Matches(html, "<(script|style)[^>]*>").Select(match => match.Value).ToArray();
    Assert.NotEmpty(tags);
    Assert.All(tags, tag => Assert.Contains($"nonce=\"{nonce}\"", tag));
    Assert.Contains("data:", Directive(csp, "img-src"));
    Assert.DoesNotContain("data:", Directive(Csp(await client.GetAsync("api/1/things")), "img-src"));
  }
}

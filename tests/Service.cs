/*
 * Starts an in-memory service joined as a caller joins the library: AddForRecommendedOrder with a
 * name, this assembly's controllers, JSON-only controllers and one trusted location, then the
 * caller's own options, UseRecommendedOrder and MapControllers. Also holds the test controller.
 */
using System.Collections.Immutable;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Lantenix.Common.AspNetCore.Tests;

public static class Service
{
  public const string TrustedLocation = "https://cdn.test";

  public static async Task<WebApplication> StartAsync(
    Func<RecommendedOrderOptions, RecommendedOrderOptions>? options = null,
    Func<UseRecommendedOrderOptions, UseRecommendedOrderOptions>? use = null)
  {
    var builder = WebApplication.CreateBuilder(new WebApplicationOptions {EnvironmentName = "Development"});
    builder.WebHost.UseTestServer().UseSetting("https_port", "443");
    builder.Services.AddForRecommendedOrder(name => (options ?? (o => o))(name
      .WithApplicationName("Tests")
      .WithApplicationParts(ImmutableArray.Create(typeof(Service).Assembly))
      .WithControllersOnlyUseJson(true)
      .WithTrustedLocations(TrustedLocation)));
    var app = builder.Build();
    app.UseRecommendedOrder(use);
    app.MapControllers();
    app.MapGet("/cookie", (HttpContext context) => context.Response.Cookies.Append("session", "1"));
    await app.StartAsync();
    return app;
  }

  public static HttpClient Client(this WebApplication app, string baseAddress = "https://app.test/")
  {
    var client = app.GetTestClient();
    client.BaseAddress = new Uri(baseAddress);
    return client;
  }
}

public enum Colour
{
  Red,
  Green
}

[WantMyMethodNamesExportedAsEnum]
public class Steps
{
  public void Begin()
  {
  }
}

public record Thing(Colour Colour, Steps? Steps);

[ApiController]
[Route("api/{version:apiVersion}/things")]
public class ThingsController : ControllerBase
{
  [HttpGet]
  public Thing Get() => new(Colour.Green, null);

  [HttpPost]
  public Thing Post(Thing thing) => thing;

  [Authorize(Roles = "write")]
  [HttpGet("roles")]
  public IEnumerable<string> Roles() => User.FindAll("role").Select(claim => claim.Value);
}

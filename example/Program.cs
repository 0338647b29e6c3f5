/*
 * The library's example: a small web service that takes its whole set-up from
 * AddForRecommendedOrder and UseRecommendedOrder, with the values from appsettings.json.
 */
using Lantenix.Common.AspNetCore;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddForRecommendedOrder(options => options
    .UseCallingAssemblyAsApplicationName()
    .WithTrustedLocations(builder.Configuration["TrustedLocation"]!)
    .WithControllersOnlyUseJson(builder.Configuration.GetValue<bool>("ControllersOnlyUseJson"))
    .WithAutorizationOptions(authorization => authorization
        .WithAuthority(builder.Configuration["Authority"]!)
        .WithClientSecret(builder.Configuration["ClientSecret"]!)));

var app = builder.Build();
app.UseRecommendedOrder(options => options with { UseAuthorization = true, MinimumSameSite = SameSite.UsesOAuth });
app.MapControllers();
app.Run();

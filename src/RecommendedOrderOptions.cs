/*
 * Holds the web-service setup settings as an immutable record: start from Empty and chain the With
 * methods, each returning a new copy with one setting replaced while earlier instances stay
 * unchanged. The JSON action and the Swagger and controller functions are only stored for later
 * use. The authorization and security methods instead run the caller's function at once on the
 * current value and keep its result.
 */
using System.Collections.Immutable;
using System.Reflection;

using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;

using Lantenix.Common.AspNetCore.Authorization;

using Swashbuckle.AspNetCore.Swagger;

namespace Lantenix.Common.AspNetCore;

public record RecommendedOrderOptions(
   string ApplicationName,
   RecommendedSecurityOptions RecommendedSecurityOptions,
   IImmutableList<string> TrustedLocations,
   IImmutableList<Assembly> ApplicationParts,
   Action<JsonSerializerSettings> JsonSerializerOptions,
   Func<SwaggerOptions, SwaggerOptions> SwaggerOptions,
   bool ControllersOnlyUseJson,
   Func<MvcOptions, MvcOptions>? ControllerOptions,
   LantenixAuthorizationOptions AuthorizationOptions
) : INeedAnApplicationName {
      /// <summary>
      /// Empty fills every setting with a no-op: a placeholder name, empty lists, a JSON action
      /// that does nothing and a Swagger function that returns its input unchanged, while the
      /// controller and authorization options are left null.
      /// </summary>
      public static RecommendedOrderOptions Empty { get; } = new RecommendedOrderOptions(
            "Unknown",
            RecommendedSecurityOptions.Empty,
            ImmutableArray<string>.Empty,
            ImmutableArray<Assembly>.Empty,
            _ => { },
            options => options,
            false,
            null, null
         );

      /// <summary>
      /// UseCallingAssemblyAsApplicationName also ends here, passing the name of the assembly whose
      /// code called it, or a fixed placeholder when that name is null.
      /// </summary>
      public RecommendedOrderOptions WithApplicationName(string name) => this with { ApplicationName = name };

      /// <summary>
      /// Usually the applications name will be the assembly of your app. So you can just search the calling directory and take the name that it gives you.
      /// </summary>
      public RecommendedOrderOptions UseCallingAssemblyAsApplicationName() =>
         WithApplicationName(Assembly.GetCallingAssembly().GetName().Name ?? "ExecutingAssembly_Has_no_name");

      /// <summary>
      /// Copies the arguments into an immutable array, replacing any earlier list rather than
      /// adding to it; calling with no arguments leaves the list empty.
      /// </summary>
      public RecommendedOrderOptions WithTrustedLocations(params string[] trustedLocations) =>
         this with { TrustedLocations = trustedLocations.ToImmutableArray() };

      public RecommendedOrderOptions WithApplicationParts(IImmutableList<Assembly> assemblies) =>
         this with { ApplicationParts = assemblies };

      public RecommendedOrderOptions WithJsonOptions(Action<JsonSerializerSettings> jsonSerializerOptions) =>
         this with { JsonSerializerOptions = jsonSerializerOptions };

      public RecommendedOrderOptions WithSwaggerOptions(Func<SwaggerOptions, SwaggerOptions> swaggerOptions) =>
         this with { SwaggerOptions = swaggerOptions };
      public RecommendedOrderOptions WithControllersOnlyUseJson(bool controllersOnlyReturnJson) =>
         this with { ControllersOnlyUseJson = controllersOnlyReturnJson };

      public RecommendedOrderOptions WithControllerOptions(Func<MvcOptions, MvcOptions> controllerOptions) =>
         this with { ControllerOptions = controllerOptions };

      public RecommendedOrderOptions WithAutorizationOptions(
            Func<IRequireAuthority, LantenixAuthorizationOptions> authorizationOptions
         ) {
         // Empty leaves AuthorizationOptions null, so in that case the callback receives
         // LantenixAuthorizationOptions.Empty, and whatever it returns becomes the new value.
         return this with { AuthorizationOptions = authorizationOptions(AuthorizationOptions ?? LantenixAuthorizationOptions.Empty) };
      }

      public RecommendedOrderOptions WithRecommendedSecurityOptions(
            Func<RecommendedSecurityOptions, RecommendedSecurityOptions> recommendedSecurityOptions
         ) {
         // The callback sees the current security options, so repeated calls build on each other's
         // results.
         return this with { RecommendedSecurityOptions = recommendedSecurityOptions(this.RecommendedSecurityOptions) };
      }
   }

/*
 * Second setup step: the client secret gives the finished options.
 */
namespace Lantenix.Common.AspNetCore.Authorization;

public interface IRequireClientSecret
{
  LantenixAuthorizationOptions WithClientSecret(string clientSecret);
}

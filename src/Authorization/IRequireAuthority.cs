/*
 * First setup step: set a fixed or service-resolved authority, then the secret.
 */
namespace Lantenix.Common.AspNetCore.Authorization;

public interface IRequireAuthority
{
  IRequireClientSecret WithAuthority(string authority);

  IRequireClientSecret WithDeferredAuthority(Func<IServiceProvider, Task<string>> authority);
}

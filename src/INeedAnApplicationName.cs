/*
 * Setup step: name the application explicitly or from the calling assembly.
 */
namespace Lantenix.Common.AspNetCore;

public interface INeedAnApplicationName
{
  RecommendedOrderOptions WithApplicationName(string name);

  RecommendedOrderOptions UseCallingAssemblyAsApplicationName();
}

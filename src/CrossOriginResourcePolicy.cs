/*
 * Cross-Origin-Resource-Policy choices: same-site, same-origin or cross-origin.
 */
namespace Lantenix.Common.AspNetCore;

public enum CrossOriginResourcePolicy
{
  SameSite,
  SameOrigin,
  CrossOrigin
}

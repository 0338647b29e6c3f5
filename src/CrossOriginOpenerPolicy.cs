/*
 * Cross-Origin-Opener-Policy choices: unsafe-none, same-origin-allow-popups or same-origin.
 */
namespace Lantenix.Common.AspNetCore;

public enum CrossOriginOpenerPolicy
{
  UnsafeNone,
  SameOriginAllowPopups,
  SameOrigin
}

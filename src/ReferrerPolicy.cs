/*
 * Referrer-Policy header choices, from no-referrer to strict-origin-when-cross-origin.
 */
namespace Lantenix.Common.AspNetCore;

public enum ReferrerPolicy
{
  NoReferrer,
  NoReferrerWhenDowngrade,
  Origin,
  OriginWhenCrossOrigin,
  SameOrigin,
  StrictOrigin,
  StrictOriginWhenCrossOrigin
}

/*
 * X-Frame-Options choices: deny all framing, or allow same-origin framing only.
 */
namespace Lantenix.Common.AspNetCore;

public enum XFrameOptions
{
  Deny,
  SameOrigin
}

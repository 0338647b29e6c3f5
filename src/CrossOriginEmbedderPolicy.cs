/*
 * Cross-Origin-Embedder-Policy header choices: unsafe-none or require-corp.
 */
namespace Lantenix.Common.AspNetCore;

public enum CrossOriginEmbedderPolicy
{
  UnsafeNone,
  RequireCorp
}

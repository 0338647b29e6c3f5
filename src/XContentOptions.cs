/*
 * The only X-Content-Type-Options choice is nosniff.
 */
namespace Lantenix.Common.AspNetCore;

public enum XContentOptions
{
  NoSniff
}

/*
 * Builds a content-security-policy source list without changing it in place. Each Allow call
 * returns a new record with the sources appended, and ToString passes them to the Join extension
 * with a space separator.
 */
using System.Collections.Immutable;
using Lantenix.Common.ExtensionMethods;

namespace Lantenix.Common.AspNetCore.Csp;

public record CspSources(IImmutableList<string> Sources)
{
  public CspSources AllowAny()
  {
    return Allow("*");
  }

  public CspSources AllowSelf()
  {
    return Allow("'self'");
  }

  public CspSources AllowNone()
  {
    return Allow("'none'");
  }

  public CspSources BeStrictDynamic()
  {
    return Allow("'strict-dynamic'");
  }

  public CspSources Allow(params string[] sources)
  {
    // Duplicates are kept, so calling AllowSelf twice gives two 'self' entries.
    return this with {Sources = Sources.AddRange(sources)};
  }

  public static CspSources Empty { get; } = new(Enumerable.Empty<string>().ToImmutableList());

  public override string ToString()
  {
    return Sources.Join(" ");
  }
}

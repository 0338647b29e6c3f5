/*
 * Bit flags: All sets Default, Scripts and Styles, and ExceptStyles omits Styles.
 */
namespace Lantenix.Common.AspNetCore.Csp;

public enum AddNonceType
{
  None,
  Default = 1 << 0,
  Scripts = 1 << 1,
  Styles = 1 << 2,
  All = Default | Scripts | Styles,
  ExceptStyles = Default | Scripts
}

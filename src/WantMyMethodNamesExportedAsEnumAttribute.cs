/*
 * Marker attribute with no members, placed on classes or interfaces.
 */
using System;

namespace Lantenix.Common.AspNetCore;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
public class WantMyMethodNamesExportedAsEnumAttribute : Attribute
{
}

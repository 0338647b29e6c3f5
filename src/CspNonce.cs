/*
 * One request's Content-Security-Policy nonce: 16 cryptographically random bytes in base64, as a
 * 'nonce-…' source takes them. Each instance draws a fresh value.
 */
using System.Security.Cryptography;

namespace Lantenix.Common.AspNetCore;

public class CspNonce
{
    public string Value { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
}

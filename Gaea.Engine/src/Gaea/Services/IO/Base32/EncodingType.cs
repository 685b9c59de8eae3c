/*
 * Encodings numbered 1 to 6; no member has the value 0, so default(EncodingType) matches none of
 * them.
 */
namespace Gaea.Services.IO.Base32;

public enum EncodingType
{
    Base64 = 1,
    Base64Url = 2,
    Base32Url = 3,
    ZBase32 = 4,
    Base32LowProfanity = 5,
    Base32Crockford = 6
}

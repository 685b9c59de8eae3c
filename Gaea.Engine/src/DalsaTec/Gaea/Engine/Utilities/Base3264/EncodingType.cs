/*
 * Encodings numbered from 1, so default(EncodingType), which is 0, matches no member.
 */
namespace DalsaTec.Gaea.Engine.Utilities.Base3264;

public enum EncodingType
{
    Base64 = 1,
    Base64Url = 2,
    Base32Url = 3,
    ZBase32 = 4,
    Base32LowProfanity = 5,
    Base32Crockford = 6,
}

/*
 * Converts the first count bytes into lowercase hexadecimal text with an optional prefix in front,
 * two characters per byte with the high nibble first.
 */
using System;
using System.Security.Cryptography;

namespace ModPackInstaller.Services
{
    internal static partial class CacheManager
    {
        private static string ToHexString(byte[]? bytes, int count, string? prefix)
        {
            var prefixLength = string.IsNullOrEmpty(prefix) ? 0 : prefix.Length;
            // The buffer holds the prefix plus two characters per byte, so a "0x" prefix with
            // three bytes gives eight characters.
            var chars = new char[prefixLength + count * 2];
            for (var i = 0; i < prefixLength; i++) chars[i] = prefix![i];
            for (var j = 0; j < count; j++)
            {
                var value = bytes![j];
                // Splits the byte into nibbles; 0xA7 gives high 10 and low 7.
                var high = value >> 4 & 0xF;
                var low = value & 0xF;
                // Values 10 to 15 map to 'a' through 'f', so 0xA7 becomes "a7".
                chars[prefixLength + j * 2] = high < 10 ? (char)('0' + high) : (char)('a' + (high - 10));
                chars[prefixLength + j * 2 + 1] = low < 10 ? (char)('0' + low) : (char)('a' + (low - 10));
            }

            var result = new string(chars);
            // Zeroes the working buffer once the string is built, so it no longer holds the hex
            // text.
            Array.Clear(chars, 0, chars.Length);
            return result;
        }
    }
}

/*
 * Decodes a Base64 string, XORs every byte with a single key, and reads the result as UTF-8 text.
 */
namespace Screener.Client.Helpers;

internal static class ObfuscatedSecret
{
    public static string Reveal(string base64XorEncoded, byte xorKey)
    {
        byte[] bytes = Convert.FromBase64String(base64XorEncoded);
        for (int i = 0; i < bytes.Length; i++) bytes[i] ^= xorKey;
        return System.Text.Encoding.UTF8.GetString(bytes);
    }
}

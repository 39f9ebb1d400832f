namespace AlriNo.Identity;

/// <summary>Base64url without padding, as the sign-in server writes keys and certificates.</summary>
public static class Base64Url
{
    public static string Encode(byte[] data) => System.Buffers.Text.Base64Url.EncodeToString(data);

    /// <exception cref="FormatException">The text is not base64url.</exception>
    public static byte[] Decode(string text) => System.Buffers.Text.Base64Url.DecodeFromChars(text);
}

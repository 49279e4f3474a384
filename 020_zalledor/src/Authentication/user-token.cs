using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using zalledor.Utils;
using Microsoft.AspNetCore.Http;

#nullable enable

namespace zalledor.Authentication;

/// <summary>
/// Decoded contents of a session token. Fields follow the colon-separated order used by the
/// decoder.
/// </summary>
internal class UserTokenPayload
{

    public required Guid UserGuid { get; set; }

    /// <summary>
    /// 8-byte fragment of the password hash.
    /// When verifying the token, the current user password hash is fetched from the database
    /// and the same password hash fragment must be extracted and compared.
    /// </summary>
    public required byte[] PasswordFrag { get; set; }

    public required long TimeOfCreation { get; set; }

    public required int SessionId { get; set; }

    public required bool StaySignedIn { get; set; }
}

/// <summary>
/// Encodes and decodes <see cref="UserTokenPayload"/> into and from strings using session cookie encryption.
/// </summary>
internal class UserTokenPayloadDecoder
{

    public const int LENGTH_OF_PASSWORD_FRAG = 8;

    private readonly HttpContext _HttpContext;
    private readonly bool _AllowStaySignedIn;

    /// <summary>
    /// Creates a new instance of the <see cref="UserTokenPayloadDecoder"/> class.
    /// </summary>
    /// <param name="allowStaySignedIn">Whether the designated purpose of the token allows prolonged session timeout.</param>
    public UserTokenPayloadDecoder(HttpContext httpContext, bool allowStaySignedIn)
    {
        _HttpContext = httpContext;
        _AllowStaySignedIn = allowStaySignedIn;
    }

    public string CreateToken(Guid userId, byte[] passwordHash, int sessionId, bool staySignedIn)
    {
        // Produces "AA-BB-..." hex pairs, 23 characters for 8 bytes. passwordHash must hold at
        // least 8 bytes or this throws. Changing the password invalidates old tokens.
        var passwordFragment = BitConverter.ToString(passwordHash, 0, LENGTH_OF_PASSWORD_FRAG);
        // Fields are userGuid:frag:ticks:sessionId:flag. None of them can contain ':', which the
        // parser relies on.
        var packed = userId.ToString() + ":" + passwordFragment + ":" + DateTime.UtcNow.Ticks + ":" + sessionId +
            ":" + (staySignedIn && _AllowStaySignedIn ? "1" : "0");
        var encrypted = zalledor.Utils.SessionEncryption.SessionEncrypt(_HttpContext, packed);
        return encrypted;
    }

    public string CreateToken(UserTokenPayload payload)
    {
        // PasswordFrag is passed where a full hash is expected, and only its first 8 bytes are
        // used. The creation time is reset to now.
        return CreateToken(payload.UserGuid, payload.PasswordFrag, payload.SessionId, payload.StaySignedIn);
    }

    public bool TryParseToken(string? token, [NotNullWhen(true)] out UserTokenPayload? payload)
    {
        payload = null;
        if (string.IsNullOrEmpty(token))
            return false;
        try {
            var decrypted = zalledor.Utils.SessionEncryption.SessionDecrypt(_HttpContext, token);
            if (string.IsNullOrEmpty(decrypted))
                return false;
            // A limit of 5 keeps any extra ':' inside the last field, so it fails the "1" check
            // instead of shifting the fields.
            var decryptedParts = decrypted.Split(':', 5);
            if (decryptedParts.Length != 5)
                return false;
            payload = new() {
                UserGuid = Guid.Parse(decryptedParts[0]),
                PasswordFrag = GetPasswordFragBytes(decryptedParts[1]),
                TimeOfCreation = Convert.ToInt64(decryptedParts[2]),
                SessionId = Convert.ToInt32(decryptedParts[3]),
                StaySignedIn = decryptedParts[4] == "1" && _AllowStaySignedIn
            };
            return true;
        }
        catch {
            // Leave silent intentionally, as malformed tokens are sometimes expected.
            return false;
        }
    }

    /// <summary>
    /// Reverses BitConverter.ToString. Fewer than 8 parts or bad hex throws, and TryParseToken
    /// catches that. Extra parts are ignored.
    /// </summary>
    private static byte[] GetPasswordFragBytes(string passwordPart)
    {
        var parts = passwordPart.Split('-');
        var bytes = new byte[LENGTH_OF_PASSWORD_FRAG];
        for (var i = 0; i < LENGTH_OF_PASSWORD_FRAG; i++) {
            bytes[i] = byte.Parse(parts[i], NumberStyles.HexNumber);
        }
        return bytes;
    }
}

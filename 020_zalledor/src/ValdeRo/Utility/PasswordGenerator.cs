using System;
using System.Linq;
using System.Security.Cryptography;
using ValdeRo.Config;

namespace ValdeRo.Utility;

/// <summary>
/// Makes random passwords and checks chosen ones against the rules that
/// UserActions.GetChangePasswordErrorMessage describes.
/// </summary>
public static class PasswordGenerator {
    private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Lower = "abcdefghijkmnopqrstuvwxyz";
    private const string Digits = "23456789";

    /// <summary>
    /// A random password of the given length holding at least the given numbers of uppercase
    /// letters, lowercase letters and digits, and no repeated or ascending run that
    /// ValidatePassword refuses.
    /// </summary>
    public static string GetUniquePass(int length = 16, int minUpper = 1, int minLower = 1, int minDigits = 1) {
        length = Math.Max(length, minUpper + minLower + minDigits);
        var chars = new char[length];
        do {
            var i = 0;
            for (var n = 0; n < minUpper; n++) chars[i++] = Pick(Upper);
            for (var n = 0; n < minLower; n++) chars[i++] = Pick(Lower);
            for (var n = 0; n < minDigits; n++) chars[i++] = Pick(Digits);
            const string all = Upper + Lower + Digits;
            while (i < length) chars[i++] = Pick(all);
            RandomNumberGenerator.Shuffle(chars.AsSpan());
        } while (HasRepeatingPattern(new string(chars)));
        return new string(chars);
    }

    /// <summary>
    /// Every password needs PasswordMinLength characters. With the stricter rules (on-prem, the
    /// PasswordUseExtraRules setting, or useExtraRules) it also needs an uppercase and a lowercase
    /// letter and a digit, may not contain the email, and may not hold three repeated or ascending
    /// characters in a row (aaa, 123, abc).
    /// </summary>
    public static bool ValidatePassword(string password, string email, bool useExtraRules) {
        if (string.IsNullOrEmpty(password) || password.Length < AxConfig.Current.PasswordMinLength) {
            return false;
        }

        if (!(AxConfig.ON_PREM || AxConfig.Current.PasswordUseExtraRules || useExtraRules)) {
            return true;
        }

        if (!password.Any(char.IsUpper) || !password.Any(char.IsLower) || !password.Any(char.IsDigit)) {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(email) && password.Contains(email.Trim(), StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        return !HasRepeatingPattern(password);
    }

    private static bool HasRepeatingPattern(string password) {
        for (var i = 2; i < password.Length; i++) {
            char a = char.ToLowerInvariant(password[i - 2]), b = char.ToLowerInvariant(password[i - 1]), c = char.ToLowerInvariant(password[i]);
            if ((a == b && b == c) || (b == a + 1 && c == b + 1 && char.IsLetterOrDigit(a) && char.IsLetterOrDigit(c))) {
                return true;
            }
        }
        return false;
    }

    private static char Pick(string from) => from[RandomNumberGenerator.GetInt32(from.Length)];
}

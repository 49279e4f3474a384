/*
 * Converts between integers and strings in bases up to 62, using one of four fixed 62-character
 * digit alphabets chosen by Ordering. Encoding divides repeatedly and prepends each remainder's
 * digit. Decoding walks right to left, accumulating place values. The Guid helpers split the 16
 * bytes into two 64-bit halves and concatenate their encodings. GetRandomString draws each
 * character from the default alphabet with a cryptographic random source.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace zalledor.Utils
{
    public static class BaseN
    {
        public enum Ordering
        {
            NumbersUpperLower,
            NumbersLowerUpper,
            UpperLowerNumbers,
            LowerUpperNumbers,
        }

        private static readonly char[] NUMBERS_UPPER_LOWER_CHAR_LIST = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz".ToCharArray();
        private static readonly char[] NUMBERS_LOWER_UPPER_CHAR_LIST = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();
        private static readonly char[] UPPER_LOWER_NUMBERS_CHAR_LIST = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789".ToCharArray();
        private static readonly char[] LOWER_UPPER_NUMBERS_CHAR_LIST = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789".ToCharArray();

        private static char[] GetCharList(Ordering order)
        {
            return order switch
            {
                Ordering.NumbersUpperLower => NUMBERS_UPPER_LOWER_CHAR_LIST,
                Ordering.NumbersLowerUpper => NUMBERS_LOWER_UPPER_CHAR_LIST,
                Ordering.UpperLowerNumbers => UPPER_LOWER_NUMBERS_CHAR_LIST,
                Ordering.LowerUpperNumbers => LOWER_UPPER_NUMBERS_CHAR_LIST,
                _ => throw new ArgumentOutOfRangeException(nameof(order)),
            };
        }

        public static long ToLong(string inputString, int baseNumber, Ordering order = Ordering.NumbersUpperLower)
        {
            long result = 0;
            long multiplier = 1;
            var charList = GetCharList(order);
            for (int pos = inputString.Length - 1; pos >= 0; pos--)
            {
                // A character missing from the alphabet gives index -1 and subtracts. For example,
                // ToLong("1A", 16) is 10×1 + 1×16 = 26. Overflow is not checked.
                result += Array.IndexOf(charList, inputString[pos]) * multiplier;
                multiplier *= baseNumber;
            }

            return result;
        }

        public static string FromInt(int inputNumber, uint baseNumber, Ordering order = Ordering.NumbersUpperLower)
        {
            // A negative int is sign-extended, so -1 becomes 18446744073709551615.
            return FromULong((ulong)inputNumber, baseNumber, order);
        }

        /// <summary>
        /// baseNumber must be between 2 and 62: 0 divides by zero, 1 never ends, and above 62 the
        /// digit index overruns the alphabet.
        /// </summary>
        public static string FromULong(ulong inputNumber, uint baseNumber, Ordering order = Ordering.NumbersUpperLower)
        {
            var charList = GetCharList(order);
            if (inputNumber == 0)
            {
                // Zero gives the alphabet's first character, which is "0" for number-first
                // orderings and a letter otherwise.
                return charList[0].ToString();
            }

            StringBuilder sb = new StringBuilder();
            for (; inputNumber != 0; inputNumber /= baseNumber)
            {
                // For example, FromULong(26, 16) takes 26 % 16 = 10 → 'A', then 1 → '1', which
                // gives "1A".
                sb.Insert(0, charList[(uint)(inputNumber % baseNumber)]);
            }

            return sb.ToString();
        }

        public static string FromGuid(Guid guid, uint baseNumber)
        {
            var bytes = guid.ToByteArray();
            var firstLong = BitConverter.ToUInt64(bytes, 0);
            var secondLong = BitConverter.ToUInt64(bytes, 8);
            // Each half is encoded without padding, so the output length varies with the value.
            return FromULong(firstLong, baseNumber) + FromULong(secondLong, baseNumber);
        }

        public static string SixCharsFromGuid(Guid guid, uint baseNumber)
        {
            // The default alphabet is used; lowercasing merges upper and lower digits when the
            // base is above 36.
            var result = FromGuid(guid, baseNumber).ToLower();
            // Throws ArgumentOutOfRangeException if the encoding is shorter than six characters,
            // as with an all-zero Guid.
            result = result.Substring(result.Length - 6);
            return result;
        }

        public static string GetRandomString(int length)
        {
            var charList = NUMBERS_UPPER_LOWER_CHAR_LIST;
            var sb = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                // GetInt32 returns a uniform index in [0, 62).
                sb.Append(charList[RandomNumberGenerator.GetInt32(charList.Length)]);
            }

            return sb.ToString();
        }
    }
}

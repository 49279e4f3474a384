/*
 * Converts between longs and base-36 strings written with digits then upper-case letters, and
 * produces random strings from that alphabet. ToLong weights characters by rising powers of 36
 * from the right; FromLong collects remainders lowest digit first and then reverses them.
 * GetRandom returns a System.Random seeded from a new GUID.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ValdeRo.Model.NH
{
    public static class Base36
    {
        private const string CHAR_LIST = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string EXT_CHAR_LIST = "!\"#$%&\'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~";

        public static long ToLong(string inputString)
        {
            // Upper-casing lets lower-case letters decode like their capitals.
            inputString = inputString.ToUpper();
            long returnValue = 0;
            long mul = 1;
            for (int i = inputString.Length - 1; i >= 0; i--)
            {
                // Example: "1Z" gives 35*1 + 1*36 = 71.
                returnValue = returnValue + (CHAR_LIST.IndexOf(inputString[i]) * mul);
                mul = mul * 36;
            }
            return returnValue;
        }

        public static string FromLong(long inputNumber)
        {
            StringBuilder returnValue = new StringBuilder();
            // Zero never enters the loop and so yields an empty string.
            while (inputNumber != 0)
            {
                returnValue.Append(CHAR_LIST[(int)(inputNumber % 36)]);
                inputNumber = inputNumber / 36;
            }
            return Reverse(returnValue.ToString());
        }

        public static string GenerateRandomString(int lenght)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < lenght; i++) result.Append(CHAR_LIST[RandomNumberGenerator.GetInt32(CHAR_LIST.Length)]);
            return result.ToString();
        }

        private static string Reverse(string input)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = input.Length - 1; i >= 0; i--) sb.Append(input[i]);
            return sb.ToString();
        }

        public static Random GetRandom()
        {
            var guid = Guid.NewGuid();
            var bytes = guid.ToByteArray();

            // Folds the 16 GUID bytes into 4 by XORing each run of four, then reads those 4 bytes
            // as the seed.
            var ints = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    ints[i] ^= bytes[i * 4 + j];
                }
            }

            return new Random(BitConverter.ToInt32(ints));
        }
    }
}

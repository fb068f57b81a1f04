using System;
using System.Security.Cryptography;

namespace Core.User.Common.Utils
{
    public static class PasswordGenerator
    {
        private static readonly string[] CharacterSets =
        {
            "abcdefghijklmnopqrstuvwxyz",
            "ABCDEFGHIJKLMNOPQRSTUVWXYZ",
            "0123456789",
            "!@#$%^&*()-_=+[]{}?"
        };

        /// <summary>
        /// A random password from a cryptographic generator. From four characters on it holds
        /// lower and upper case letters, a digit and a symbol, so it meets the complexity rule.
        /// </summary>
        public static string GeneratePassword(int length)
        {
            string allCharacters = string.Concat(CharacterSets);
            char[] password = new char[length];

            using (var rng = new RNGCryptoServiceProvider())
            {
                // The first positions take one character of each set, then the order is shuffled.
                for (int i = 0; i < length; i++)
                {
                    string characters = i < CharacterSets.Length ? CharacterSets[i] : allCharacters;
                    password[i] = characters[NextIndex(rng, characters.Length)];
                }

                for (int i = length - 1; i > 0; i--)
                {
                    int j = NextIndex(rng, i + 1);
                    char swap = password[i];
                    password[i] = password[j];
                    password[j] = swap;
                }
            }

            return new string(password);
        }

        /// <summary>
        /// A uniform index below count; values past the last whole multiple of count are drawn
        /// again so that no index is favoured.
        /// </summary>
        private static int NextIndex(RandomNumberGenerator rng, int count)
        {
            byte[] bytes = new byte[4];
            uint limit = uint.MaxValue - uint.MaxValue % (uint)count;
            uint value;
            do
            {
                rng.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            }
            while (value >= limit);

            return (int)(value % (uint)count);
        }
    }
}

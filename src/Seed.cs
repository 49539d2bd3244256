using System;
using System.Security.Cryptography;


namespace FenviTec.Common.UI.Security
{
    /// <summary>
    /// Manage, create and edit Seed values.
    /// </summary>
    public class Seed
    {
        /// <summary>
        /// Used when a caller passes no length, and by Captcha when it is given a length of 0 or
        /// less.
        /// </summary>
        public const int DefaultLength = 8;
        public const bool UseLettersDefault = true;
        public const bool UseDigitsDefault = true;
        public const bool UseSymbolsDefault = false;
        public const bool UsePunctuationDefault = false;

        /// <summary>
        /// Returns a random seed with default parameters.
        /// </summary>
        public static string GetSeed()
        {
            return
                GetSeed(
                    length: DefaultLength,
                    useLetters: UseLettersDefault,
                    useDigits: UseDigitsDefault,
                    useSymbols: UseSymbolsDefault,
                    usePunctuation: UsePunctuationDefault);
        }

        /// <summary>
        /// Returns a random seed of the specified length with other default parameters.
        /// </summary>
        /// <param name="length">
        /// The length of the required Seed.
        /// </param>
        public static string GetSeed(int length)
        {
            return
                GetSeed(
                    length: length,
                    useLetters: UseLettersDefault,
                    useDigits: UseDigitsDefault,
                    useSymbols: UseSymbolsDefault,
                    usePunctuation: UsePunctuationDefault);
        }

        /// <summary>
        /// Returns a random seed of the specified length and content with other default parameters.
        /// </summary>
        /// <param name="length">
        /// The length of the required Seed.
        /// </param>
        /// <param name="useLetter">
        /// Allow letters to be included in the seed value.
        /// </param>
        public static string GetSeed(int length, bool useLetter)
        {
            return GetSeed(length, useLetter, UseDigitsDefault, UseSymbolsDefault, UsePunctuationDefault);
        }

        /// <summary>
        /// Returns a random seed of the specified length and content with other default parameters.
        /// </summary>
        /// <param name="length">
        /// The length of the required Seed.
        /// </param>
        /// <param name="useLetter">
        /// Allow letters to be included in the seed value.
        /// </param>
        /// <param name="useDigit">
        /// Allow digits to be included in the seed value.
        /// </param>
        public static string GetSeed(int length, bool useLetter, bool useDigit)
        {
            return GetSeed(length, useLetter, useDigit, UseSymbolsDefault, UsePunctuationDefault);
        }

        /// <summary>
        /// Returns a random seed of the specified length and content with other default parameters.
        /// </summary>
        /// <param name="length">
        /// The length of the required Seed.
        /// </param>
        /// <param name="useLetter">
        /// Allow letters to be included in the seed value.
        /// </param>
        /// <param name="useDigit">
        /// Allow digits to be included in the seed value.
        /// </param>
        /// <param name="useSymbol">
        /// Allow symbols to be included in the seed value.
        /// </param>
        public static string GetSeed(int length, bool useLetter, bool useDigit, bool useSymbol)
        {
            return GetSeed(length, useLetter, useDigit, useSymbol, UsePunctuationDefault);
        }

        /// <summary>
        /// Returns a random seed of the specified length and content.
        /// </summary>
        /// <param name="length">
        /// The length of the required Seed.
        /// </param>
        /// <param name="useLetters">
        /// Allow letters to be included in the seed value.
        /// </param>
        /// <param name="useDigits">
        /// Allow digits to be included in the seed value.
        /// </param>
        /// <param name="useSymbols">
        /// Allow symbols to be included in the seed value.
        /// </param>
        /// <param name="usePunctuation">
        /// Allow punctuation characters to be included in the seed value.
        /// </param>
        public static string GetSeed(
            int length,
            bool useLetters,
            bool useDigits,
            bool useSymbols,
            bool usePunctuation)
        {
            // Rejection sampling: draw Base64 text and keep drawing until it has the required
            // classes. With the defaults, any draw containing '+' or '/' is discarded.
            string ans;


            // Each enabled kind needs a character of its own, and a seed with no kind enabled can
            // hold no character at all, so no draw could ever suit such a request.
            int kinds = (useLetters ? 1 : 0) + (useDigits ? 1 : 0) + (useSymbols ? 1 : 0) + (usePunctuation ? 1 : 0);
            if (kinds == 0 || length < kinds)
            {
                throw new ArgumentException("The seed is too short to hold a character of each enabled kind, or no kind is enabled.", "length");
            }


            do
            {
                // Each attempt is a fresh draw of the full length, so the result is never a
                // patched-up earlier attempt.
                ans = GetNewSeed(length);
            }
            while (
                !SeedSuitable(
                    seed: ans,
                    useLetters: useLetters,
                    useDigits: useDigits,
                    useSymbols: useSymbols,
                    usePunctuation: usePunctuation));


            // all done
            return ans;
        }

        /// <summary>
        /// Returns true if the seed contains the appropriate symbols.
        /// </summary>
        /// <param name="seed">
        /// The seed to check for suitability.
        /// </param>
        /// <param name="useLetters">
        /// Seed must contain at least one letter.
        /// </param>
        /// <param name="useDigits">
        /// Seed must contain at least one digit.
        /// </param>
        /// <param name="useSymbols">
        /// Seed must contain at least one symbol.
        /// </param>
        /// <param name="usePunctuation">
        /// Seed must contain at least one punctuation character.
        /// </param>
        public static bool SeedSuitable(string seed, bool useLetters, bool useDigits, bool useSymbols, bool usePunctuation)
        {
            // Null or empty text never qualifies, whatever the flags.
            if (string.IsNullOrEmpty(seed))
            {
                return false;
            }


            bool foundLetters = false;
            bool foundDigits = false;
            bool foundSymbols = false;
            bool foundPunctuation = false;


            // A character can match more than one class test; each matching class is checked on
            // its own.
            foreach (char c in seed)
            {
                if (char.IsLetter(c))
                {
                    // A letter is only allowed when letters are enabled, so a disabled class
                    // rejects the seed straight away.
                    if (!useLetters)
                    {
                        return false;
                    }

                    foundLetters = true;
                }

                if (char.IsDigit(c))
                {
                    if (!useDigits)
                    {
                        return false;
                    }

                    foundDigits = true;
                }

                // In Base64 output '+' and '=' count as symbols and '/' as punctuation, so these
                // flags decide whether those characters may appear.
                if (char.IsSymbol(c))
                {
                    if (!useSymbols)
                    {
                        return false;
                    }

                    foundSymbols = true;
                }

                if (char.IsPunctuation(c))
                {
                    if (!usePunctuation)
                    {
                        return false;
                    }

                    foundPunctuation = true;
                }
            }


            // Every enabled class must appear at least once. For example, "abcdefgh" fails when
            // digits are enabled.
            if (useLetters && !foundLetters)
            {
                return false;
            }


            if (useDigits && !foundDigits)
            {
                return false;
            }


            if (useSymbols && !foundSymbols)
            {
                return false;
            }


            if (usePunctuation && !foundPunctuation)
            {
                return false;
            }


            // its good
            return true;
        }

        /// <summary>
        /// Returns a random seed of the specified length.
        /// </summary>
        /// <param name="length">
        /// The length of the required Seed.
        /// </param>
        private static string GetNewSeed(int length)
        {
            // Uses the cryptographic generator rather than Random so seeds cannot be predicted
            // from earlier ones.
            RNGCryptoServiceProvider generator =
                new RNGCryptoServiceProvider();

            // generate random bytes
            byte[] b = new byte[length];
            // Base64 of n bytes has 4*ceil(n/3) characters, which is never fewer than n, so the
            // Substring below stays in range. For example, 8 bytes give 12 characters and the
            // first 8 are kept, which drops the trailing '=' padding.
            generator.GetBytes(b);
            generator.Dispose();

            // return base64 encoding of the bytes
            return Convert.ToBase64String(b).Substring(0, length);
        }
    }
}

/*
 * Checks Seed's making and vetting rules with xUnit: each enabled character kind must appear and
 * no disabled kind may.
 */
using System;
using System.Linq;

using Xunit;


namespace FenviTec.Common.UI.Security.Tests
{
    public class SeedTests
    {
        [Fact]
        public void GetSeedHoldsEachEnabledKindAndNoOther()
        {
            string seed = Seed.GetSeed();
            Assert.Equal(8, seed.Length);
            // Letters and digits are the default kinds, and each must show up at least once.
            Assert.True(seed.All(char.IsLetterOrDigit) && seed.Any(char.IsLetter) && seed.Any(char.IsDigit));

            seed = Seed.GetSeed(12, true, true, true, true);
            Assert.Equal(12, seed.Length);
            Assert.Contains('+', seed);
            Assert.Contains('/', seed);

            // Two characters is the least the two default kinds accept; one throws, as does a call
            // with every kind off.
            Assert.Equal(2, Seed.GetSeed(2).Length);
            Assert.Throws<ArgumentException>(() => Seed.GetSeed(1));
            Assert.Throws<ArgumentException>(() => Seed.GetSeed(8, false, false, false, false));
        }

        /// <summary>
        /// Each row gives the seed, the four kinds to use and whether it should pass; a seed with
        /// only one of '+' and '/' fails when both symbols and punctuation are on, so they count as
        /// separate kinds.
        /// </summary>
        [Theory]
        [InlineData(null, true, true, false, false, false)]
        [InlineData("ab12", true, true, false, false, true)]
        [InlineData("a+/1", true, true, true, true, true)]
        [InlineData("ab12", false, true, false, false, false)]
        [InlineData("ab12", true, false, false, false, false)]
        [InlineData("ab+1", true, true, false, false, false)]
        [InlineData("ab/1", true, true, false, false, false)]
        [InlineData("1234", true, true, false, false, false)]
        [InlineData("abcd", true, true, false, false, false)]
        [InlineData("ab/1", true, true, true, true, false)]
        [InlineData("ab+1", true, true, true, true, false)]
        public void SeedSuitableWantsEachEnabledKindAndNoDisabledOne(
            string seed, bool useLetters, bool useDigits, bool useSymbols, bool usePunctuation, bool suitable)
        {
            Assert.Equal(suitable, Seed.SeedSuitable(seed, useLetters, useDigits, useSymbols, usePunctuation));
        }
    }
}

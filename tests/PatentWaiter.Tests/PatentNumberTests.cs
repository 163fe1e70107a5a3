using Xunit;

namespace PatentWaiter.Tests
{
    public class PatentNumberTests
    {
        [Theory]
        [InlineData("DE102012213814A1", "DE", "102012213814", "A1")]
        [InlineData("us5123467b", "US", "5123467", "B")]
        [InlineData("EP1000000", "EP", "1000000", "")]
        public void FromString_SplitsTheKindOffTheEnd(string input, string country, string number, string kind)
        {
            PatentNumber pn = PatentNumber.FromString(input);

            Assert.Equal(country, pn.CountryCode);
            Assert.Equal(number, pn.Number);
            Assert.Equal(kind, pn.KindCode);
        }

        [Theory]
        [InlineData("DK1012641-A-0")]
        [InlineData("DK1012641-0-A")]
        public void FromString_RejoinsThreeHyphenatedPartsDigitsFirst(string input)
        {
            PatentNumber pn = PatentNumber.FromString(input);

            Assert.Equal("DK10126410A", pn.ToString());
            Assert.Equal("A", pn.KindCode);
        }

        [Fact]
        public void FromString_CorrectsIAndLToOne()
        {
            PatentNumber pn = PatentNumber.FromString("EP1I00L00AI");

            Assert.Equal("1100100", pn.Number);
            Assert.Equal("A1", pn.KindCode);
        }

        [Fact]
        public void SanitizeInput_RemovesSeparatorsButKeepsHyphens()
        {
            Assert.Equal("EP1000000-A1", PatentUtils.SanitizeInput("EP 1.000/000,_:-A1"));
        }
    }
}

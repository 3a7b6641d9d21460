/*
 * Checks two string rules on their own: normalizing phone numbers to the +7 form, and the filter
 * that keeps only recognized scanned codes.
 */
using Resto.Front.Api.Host;
using ZallaTix.Sdk.Extensions;
using ZallaTix.Sdk.Services;
using Xunit;

namespace ZallaTix.Sdk.Tests
{
    public class StringRulesTests
    {
        [Theory]
        [InlineData("8 (912) 345-67-89", "+79123456789")]
        [InlineData("912 345 67 89", "+79123456789")]
        [InlineData("+7 912 345 67 89", "+79123456789")]
        [InlineData("12345", null)]
        [InlineData(" ", null)]
        public void NormalizePhone_brings_russian_numbers_to_plus_seven(string input, string expected)
        {
            // Each accepted form has ten digits after an 8, a +7 or nothing. Too short or blank
            // input gives null, and IsValidRussianPhone is true exactly when normalization
            // succeeds.
            Assert.Equal(expected, input.NormalizePhone());
            Assert.Equal(expected != null, input.IsValidRussianPhone());
        }

        [Fact]
        public void TransformerProcessor_passes_known_codes_and_empties_unknown_ones()
        {
            // The host is created first so the processor's log line about the unknown code can be
            // read from host.LogLines.
            var host = new FrontHost();
            var processor = new TransformerProcessor(new Interfaces.IStringTransformer[] { new StringTransformer(), new CpqrTransformer() });

            Assert.Equal("YAQR123", processor.Process("YAQR123"));
            Assert.Equal("p.on42", processor.Process("p.on42"));
            Assert.Equal(string.Empty, processor.Process("something else"));
            Assert.Contains(host.LogLines, line => line.Contains("Unknown QR payload"));
        }
    }
}

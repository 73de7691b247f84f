/*
 * Checks the text formatting in UsageStatisticsUtils. Convert writes null as "null", leaves
 * strings unchanged and writes numbers with a point even when the current culture uses a comma. It
 * rounds 2.71828 to 2.718 but keeps 0.01234 whole. ProduceKeyValueString joins converted values
 * with commas and returns an empty string for an empty array.
 */
using System.Globalization;
using Xunit;

namespace JalvoNia.Tests
{
    public class UsageStatisticsUtilsTests
    {
        [Fact]
        public void ConvertWritesNullAndRoundsOnlyLargerNumbersWithAPoint()
        {
            var culture = CultureInfo.CurrentCulture;
            // InvariantCulture is read-only, so a clone is needed before its decimal separator can
            // be changed to a comma.
            var commaCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            commaCulture.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo.CurrentCulture = commaCulture;
            try
            {
                Assert.Equal("null", UsageStatisticsUtils.Convert(null));
                Assert.Equal("2.718", UsageStatisticsUtils.Convert(2.71828));
                Assert.Equal("-2.718", UsageStatisticsUtils.Convert(-2.71828m));
                Assert.Equal("0.01234", UsageStatisticsUtils.Convert(0.01234f));
                Assert.Equal("text", UsageStatisticsUtils.Convert("text"));
            }
            finally
            {
                // Restored in finally so that a failed assertion does not leave the comma culture
                // set for the rest of the thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ProduceKeyValueStringJoinsWithCommas()
        {
            Assert.Equal("1,2.5,null", UsageStatisticsUtils.ProduceKeyValueString(new object[] { 1, 2.5, null }));
            // An empty array yields an empty string, not "null".
            Assert.Equal("", UsageStatisticsUtils.ProduceKeyValueString(new object[0]));
        }
    }
}

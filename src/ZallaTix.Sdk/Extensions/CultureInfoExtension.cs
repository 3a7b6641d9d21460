/*
 * Returns the ISO currency symbol for the region named by a culture, using the current culture
 * when the culture is null.
 */
using System.Globalization;

namespace ZallaTix.Sdk.Extensions
{
    public static class CultureInfoExtension
    {
        public static string GetCurrencyCode(this CultureInfo cultureInfo)
        {
            if (cultureInfo == null)
                cultureInfo = CultureInfo.CurrentCulture;
            return new RegionInfo(cultureInfo.Name).ISOCurrencySymbol;
        }
    }
}

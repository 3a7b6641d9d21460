/*
 * Normalizes Russian phone numbers to "+7" followed by ten digits and checks them. For example, "8
 * (912) 345-67-89" gives digits 89123456789, then 79123456789, then "+79123456789".
 */
using System.Text.RegularExpressions;

namespace ZallaTix.Sdk.Extensions;

public static class StringExtension
{
    private static readonly Regex PhoneRegex = new Regex(@"^\+7\d{10}$", RegexOptions.Compiled);

    public static string? NormalizePhone(this string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        // Only 11 digits starting with 8, or 10 digits, are rewritten. Other 11-digit strings pass
        // unchanged, so "19123456789" becomes "+19123456789", which the regex later rejects.
        var digits = new string(input.Where(char.IsDigit).ToArray());
        if (digits.Length == 11 && digits.StartsWith("8"))
            digits = "7" + digits.Substring(1);
        else if (digits.Length == 10)
            digits = "7" + digits;

        if (digits.Length != 11)
            return null;

        return "+" + digits;
    }

    public static bool IsValidRussianPhone(this string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var normalizedPhone = NormalizePhone(input);
        return normalizedPhone != null && PhoneRegex.IsMatch(normalizedPhone);
    }
}

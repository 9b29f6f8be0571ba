using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace GaldaTro.Orilla.Enoad
{
    /// <summary>
    /// The single field checks behind every Validate method and the custom rules. Each check
    /// returns null when the value passes and the message to show when it fails, so the callers
    /// can yield the result as it is and drop the nulls. A null value passes every check except
    /// RequireNotNull and RequireAllFields, so optional fields are only checked when present. The
    /// checks are extension methods, so both ValidationHelper.RequireX(value, ...) and
    /// value.RequireX(...) work.
    /// </summary>
    public static class ValidationHelper
    {
        /// <summary>
        /// Fails when the value is null.
        /// </summary>
        public static string RequireNotNull(this object value, string fieldName)
        {
            return value == null ? Error($"The field {fieldName} is required.") : null;
        }

        /// <summary>
        /// Fails when the text is longer than maxLength characters.
        /// </summary>
        public static string RequireMaxLength(this string value, int maxLength, string fieldName)
        {
            return value != null && value.Length > maxLength
                ? Error($"The field {fieldName} should have at most {maxLength} characters.")
                : null;
        }

        /// <summary>
        /// Fails when the text is shorter than minLength characters.
        /// </summary>
        public static string RequireMinLength(this string value, int minLength, string fieldName)
        {
            return value != null && value.Length < minLength
                ? Error($"The field {fieldName} should have at least {minLength} characters.")
                : null;
        }

        /// <summary>
        /// Fails unless the whole text matches the pattern, as in an XML schema pattern facet:
        /// "(Yes|No)" accepts "Yes" but not "Yes please".
        /// </summary>
        public static string RequirePattern(this string value, string pattern, string fieldName)
        {
            return value != null && !Regex.IsMatch(value, $@"\A(?:{pattern})\z")
                ? Error($"The field {fieldName} has an invalid format.")
                : null;
        }

        /// <summary>
        /// Fails when the value is greater than maximum.
        /// </summary>
        public static string RequireMaxInclusive<T>(this T? value, T maximum, string fieldName) where T : struct, IComparable<T>
        {
            return value.HasValue && value.Value.CompareTo(maximum) > 0
                ? Error($"The field {fieldName} should be at most {Convert.ToString(maximum, CultureInfo.InvariantCulture)}.")
                : null;
        }

        /// <summary>
        /// Fails when the value is less than minimum.
        /// </summary>
        public static string RequireMinInclusive<T>(this T? value, T minimum, string fieldName) where T : struct, IComparable<T>
        {
            return value.HasValue && value.Value.CompareTo(minimum) < 0
                ? Error($"The field {fieldName} should be at least {Convert.ToString(minimum, CultureInfo.InvariantCulture)}.")
                : null;
        }

        /// <summary>
        /// Fails when the text is not one of the allowed values (compared exactly).
        /// </summary>
        public static string RequireValueFromSet(this string value, string[] allowedValues, string fieldName)
        {
            return value != null && !allowedValues.Contains(value)
                ? Error($"The field {fieldName} should be one of: {string.Join(", ", allowedValues)}.")
                : null;
        }

        /// <summary>
        /// Fails unless all three values of a group are given; groupName and the three field names
        /// label the message.
        /// </summary>
        public static string RequireAllFields(object value1, object value2, object value3, string groupName,
            string fieldName1, string fieldName2, string fieldName3)
        {
            return value1 == null || value2 == null || value3 == null
                ? Error($"{groupName}: the fields {fieldName1}, {fieldName2} and {fieldName3} are all required.")
                : null;
        }

        /// <summary>
        /// The result of a failed check: the message itself.
        /// </summary>
        public static string Error(string message)
        {
            return message;
        }
    }
}

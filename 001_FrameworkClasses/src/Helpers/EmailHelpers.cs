using System;
using System.Collections.Generic;
using System.Linq;

namespace FrameworkClasses.Helpers
{
    /// <summary>
    /// E-mail address helpers; addresses are compared without regard to case or surrounding blanks.
    /// </summary>
    public static class EmailHelpers
    {
        /// <summary>Gets the domain part of an e-mail address, in lower case.</summary>
        /// <param name="emailAddress">The address, e.g. "John@Ship.Example".</param>
        /// <returns>The text after the last "@" (e.g. "ship.example"), or an empty string when there is none.</returns>
        public static string GetDomainNameFromEmailAddress(this string emailAddress)
        {
            int index = emailAddress?.LastIndexOf('@') ?? -1;
            return index < 0 ? string.Empty : emailAddress.Substring(index + 1).Trim().ToLowerInvariant();
        }

        /// <summary>Tells whether two e-mail addresses are the same.</summary>
        /// <param name="emailAddress">The first address.</param>
        /// <param name="otherEmailAddress">The second address.</param>
        /// <returns>True when they are equal, ignoring case and surrounding blanks.</returns>
        public static bool EmailAddressesAreEqual(this string emailAddress, string otherEmailAddress)
        {
            return string.Equals(emailAddress?.Trim(), otherEmailAddress?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Tells whether a list of addresses holds the given address.</summary>
        /// <param name="emailAddresses">The addresses to look through.</param>
        /// <param name="emailAddress">The address to look for.</param>
        /// <returns>True when one of them equals <paramref name="emailAddress"/> (see <see cref="EmailAddressesAreEqual"/>).</returns>
        public static bool ContainsEmailAddress(this IEnumerable<string> emailAddresses, string emailAddress)
        {
            return emailAddresses != null && emailAddresses.Any(address => address.EmailAddressesAreEqual(emailAddress));
        }
    }
}

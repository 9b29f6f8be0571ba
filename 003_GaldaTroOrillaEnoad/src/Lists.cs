/*
 * Holds the fixed value sets that Validate compares against: voyage types allowed per notice type,
 * yes and no values, and upper-case blocked country names and flag codes.
 */
namespace GaldaTro.Orilla.Enoad
{
    public static class Lists
    {
        public static readonly string[] SetYesNo = {"Yes", "No"};
        public static readonly string[] SetArrivalVoyageTypes = { "US to US", "Foreign to US", "Foreign to Saint Lawrence Seaway" };
        public static readonly string[] SetDepartureVoyageTypes = { "US to Foreign" };
        public static readonly string[] DisallowedPortCountries = { "VIRGIN ISLANDS, U.S." };
        public static readonly string[] DisallowedPortFlagCodes = { "VI" };
    }
}

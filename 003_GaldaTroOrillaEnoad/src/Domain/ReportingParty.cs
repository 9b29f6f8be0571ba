using System.Collections.Generic;

namespace GaldaTro.Orilla.Enoad.Domain
{
    /// <summary>
    /// The REPORTING_PARTY element of the vessel block. The vessel requires it and creates it
    /// empty; no code reads or sets any detail of it, so it holds none and always passes.
    /// </summary>
    public class ReportingParty
    {
        /// <summary>
        /// Yields no messages: there are no fields to check.
        /// </summary>
        public IEnumerable<string> Validate()
        {
            yield break;
        }
    }
}

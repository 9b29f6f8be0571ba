/*
 * Holds one server log message and derives display values from its level and details: an ARGB
 * colour string, a font weight and one formatted line.
 */
using System;
using GaldaTro.Orilla.Common;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    public class ServerMessage
    {
        private const string ColorAdditionalDetails = "#FF013287";


        public Guid Id { get; set; }

        public DateTime TimeStamp { get; set; }

        public MessageLevel Level { get; set; }

        public string Category { get; set; }

        public string Text { get; set; }

        public string AdditionalDetails { get; set; }


        public string MessageColor
        {
            get
            {

                // Level is checked first, so an error with details stays red; the details colour
                // applies only to the other levels.
                if (this.Level == MessageLevel.Error)
                {
                    return "#FFFF0000";
                }
                else if (this.Level == MessageLevel.Warning)
                {
                    return "#FFFFA500";
                }
                else if (this.Level == MessageLevel.Debug)
                {
                    return "#FFA9A9A9";
                }
                else if (this.AdditionalDetails != null)
                {
                    return ColorAdditionalDetails;
                }
                else
                {
                    return "#FF000000";
                }
            }
        }

        public string MessageFontWeight
        {
            get
            {
                // Weight depends only on AdditionalDetails, so a warning with details is SemiBold
                // yet keeps its warning colour.
                if (this.AdditionalDetails == null)
                {
                    return "Normal";
                }
                else
                {
                    return "SemiBold";
                }
            }
        }

        public string MessageText
        {
            get
            {
                // ToLocalTime leaves a Local-kind stamp as it is and treats others as UTC, giving
                // "<local time> - Category - Text".
                return $"{this.TimeStamp.ToLocalTime()} - {this.Category} - {this.Text}";
            }
        }
    }
}

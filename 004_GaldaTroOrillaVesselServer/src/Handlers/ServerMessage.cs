using System;
using GaldaTro.Orilla.Common;
using System.Windows;
using System.Windows.Media;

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


        /// <summary>
        /// Level takes precedence: error, warning and debug colours win even when additional
        /// details exist.
        /// </summary>
        public string MessageColor
        {
            get
            {

                if (this.Level == MessageLevel.Error)
                {
                    // Colour values are returned as "#AARRGGBB" strings for binding in the view.
                    return System.Windows.Media.Colors.Red.ToString();
                }
                else if (this.Level == MessageLevel.Warning)
                {
                    return System.Windows.Media.Colors.Orange.ToString();
                }
                else if (this.Level == MessageLevel.Debug)
                {
                    return System.Windows.Media.Colors.DarkGray.ToString();
                }
                else if (this.AdditionalDetails != null)
                {
                    return ColorAdditionalDetails;
                }
                else
                {
                    return System.Windows.Media.Colors.Black.ToString();
                }
            }
        }

        /// <summary>
        /// Messages carrying additional details are emphasised, matching the special colour used
        /// for them.
        /// </summary>
        public FontWeight MessageFontWeight
        {
            get
            {
                if (this.AdditionalDetails == null)
                {
                    return FontWeights.Normal;
                }
                else
                {
                    return FontWeights.SemiBold;
                }
            }
        }

        public string MessageText
        {
            get
            {
                // Timestamp is converted to local time for display, so stored values are expected
                // in UTC or with a known kind.
                return $"{this.TimeStamp.ToLocalTime()} - {this.Category} - {this.Text}";
            }
        }
    }
}

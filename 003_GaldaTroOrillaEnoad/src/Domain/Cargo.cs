/*
 * Holds a cargo description and two flag strings, serialized as text elements in a fixed order,
 * with change notification on each setter. GeneralDesc has no rules, while Validate checks that
 * CdcOnBoard and InBallast are present and match the Yes or No pattern.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class Cargo : INotifyPropertyChanged
    {
        private string _generalDesc;

        [XmlElement(ElementName = "GENERAL_DESC", Order = 0)]
        public string GeneralDesc
        {
            get { return _generalDesc; }
            set
            {
                // Strings compare by value here, so assigning equal text raises no event.
                if (value == _generalDesc) return;
                _generalDesc = value;
                OnPropertyChanged();
            }
        }

        private string _cdcOnBoard;

        [XmlElement(ElementName = "CDC_ON_BOARD", Order = 1)]
        public string CdcOnBoard
        {
            get { return _cdcOnBoard; }
            set
            {
                if (value == _cdcOnBoard) return;
                _cdcOnBoard = value;
                OnPropertyChanged();
            }
        }

        private string _inBallast;
        [XmlElement(ElementName = "IN_BALLAST", Order = 2)]
        public string InBallast
        {
            get { return _inBallast; }
            set
            {
                if (value == _inBallast) return;
                _inBallast = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Yields four results in order, the null check before the pattern check for each flag. The
        /// flags are plain strings, so any text deserializes, and only this lazily run method
        /// compares them against Yes or No.
        /// </summary>
        public IEnumerable<string> Validate()
        {
            yield return ValidationHelper.RequireNotNull(CdcOnBoard
                , nameof(CdcOnBoard));

            yield return ValidationHelper.RequirePattern(CdcOnBoard
                , @"(Yes|No)"
                , nameof(CdcOnBoard));

            yield return ValidationHelper.RequireNotNull(InBallast
                , nameof(InBallast));

            yield return ValidationHelper.RequirePattern(InBallast
                , @"(Yes|No)"
                , nameof(InBallast));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The local copy keeps the null check and the invocation on the same delegate;
            // CallerMemberName supplies the property name.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

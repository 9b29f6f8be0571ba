using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    /// <summary>
    /// Vessel position in degrees, minutes and seconds with the hemisphere letters NS ("N" or
    /// "S") and EW ("E" or "W"). CustomValidations requires every part when Coords is used.
    /// </summary>
    public class Coords : INotifyPropertyChanged
    {
        private int? _latDeg;
        private int? _latMin;
        private int? _latSec;
        private string _ns;
        private int? _longDeg;
        private int? _longMin;
        private int? _longSec;
        private string _ew;

        /// <summary>
        /// Latitude degrees, 0 to 90.
        /// </summary>
        [XmlElement(ElementName = "LAT_DEG", Order = 0)]
        public int? LatDeg
        {
            get { return _latDeg; }
            set
            {
                if (value == _latDeg) return;
                _latDeg = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Latitude minutes, 0 to 59.
        /// </summary>
        [XmlElement(ElementName = "LAT_MIN", Order = 1)]
        public int? LatMin
        {
            get { return _latMin; }
            set
            {
                if (value == _latMin) return;
                _latMin = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Latitude seconds, 0 to 59.
        /// </summary>
        [XmlElement(ElementName = "LAT_SEC", Order = 2)]
        public int? LatSec
        {
            get { return _latSec; }
            set
            {
                if (value == _latSec) return;
                _latSec = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// "N" for north or "S" for south latitude.
        /// </summary>
        [XmlElement(ElementName = "NS", Order = 3)]
        public string NS
        {
            get { return _ns; }
            set
            {
                if (value == _ns) return;
                _ns = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Longitude degrees, 0 to 180.
        /// </summary>
        [XmlElement(ElementName = "LONG_DEG", Order = 4)]
        public int? LongDeg
        {
            get { return _longDeg; }
            set
            {
                if (value == _longDeg) return;
                _longDeg = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Longitude minutes, 0 to 59.
        /// </summary>
        [XmlElement(ElementName = "LONG_MIN", Order = 5)]
        public int? LongMin
        {
            get { return _longMin; }
            set
            {
                if (value == _longMin) return;
                _longMin = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Longitude seconds, 0 to 59.
        /// </summary>
        [XmlElement(ElementName = "LONG_SEC", Order = 6)]
        public int? LongSec
        {
            get { return _longSec; }
            set
            {
                if (value == _longSec) return;
                _longSec = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// "E" for east or "W" for west longitude.
        /// </summary>
        [XmlElement(ElementName = "EW", Order = 7)]
        public string EW
        {
            get { return _ew; }
            set
            {
                if (value == _ew) return;
                _ew = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Latitude degrees go up to 90, longitude degrees up to 180, minutes and seconds up to
        /// 59. Missing parts are reported by CustomValidations, not here.
        /// </summary>
        public IEnumerable<string> Validate()
        {
            yield return LatDeg.RequireMinInclusive(0, nameof(LatDeg));
            yield return LatDeg.RequireMaxInclusive(90, nameof(LatDeg));
            yield return LatMin.RequireMinInclusive(0, nameof(LatMin));
            yield return LatMin.RequireMaxInclusive(59, nameof(LatMin));
            yield return LatSec.RequireMinInclusive(0, nameof(LatSec));
            yield return LatSec.RequireMaxInclusive(59, nameof(LatSec));
            yield return NS.RequirePattern("(N|S)", nameof(NS));
            yield return LongDeg.RequireMinInclusive(0, nameof(LongDeg));
            yield return LongDeg.RequireMaxInclusive(180, nameof(LongDeg));
            yield return LongMin.RequireMinInclusive(0, nameof(LongMin));
            yield return LongMin.RequireMaxInclusive(59, nameof(LongMin));
            yield return LongSec.RequireMinInclusive(0, nameof(LongSec));
            yield return LongSec.RequireMaxInclusive(59, nameof(LongSec));
            yield return EW.RequirePattern("(E|W)", nameof(EW));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

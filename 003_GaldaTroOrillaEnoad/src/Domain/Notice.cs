/*
 * Models one eNOAD notice as an XML-serializable object graph whose root element is NOTICE, with
 * eleven child sections in a fixed element order. Each section is held in a private field and
 * exposed through a property whose setter raises PropertyChanged only when a different instance is
 * assigned, so bound views refresh on section swaps. Validate walks the sections in the same order
 * as the XML elements and streams their messages. The caller must enumerate the result to get the
 * messages.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;

using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
    /// <summary>
    /// When XmlSerializer reads this type it runs the parameterless constructor first and then
    /// assigns only the sections present in the XML, so sections missing from the input keep the
    /// values set by the field initialisers below.
    /// </summary>
    [XmlRoot(ElementName = "NOTICE")]
    public class Notice : INotifyPropertyChanged
    {
        /// <summary>
        /// Source, CdcList, PreviousForeignPortList, NoncrewList and Expansion start as null and
        /// are treated as optional in Validate. XmlSerializer omits a null section from the output
        /// instead of writing an empty element.
        /// </summary>
        private Source _source;
        /// <summary>
        /// The sections that Validate checks with RequireNotNull, except Source, start as empty
        /// instances, so a freshly constructed notice already contains them.
        /// </summary>
        private NoticeDetails _noticeDetails = new NoticeDetails();
        private Voyage _voyage = new Voyage();
        private Vessel _vessel = new Vessel();
        private ArriveDepart _arriveDepart = new ArriveDepart();
        private Cargo _cargo = new Cargo();
        private CdcList _cdcList;
        private PreviousForeignPortList _previousForeignPortList;
        private CrewList _crewList = new CrewList();
        private NoncrewList _noncrewList;
        private Expansion _expansion;

        /// <summary>
        /// Pulls the information to show who's sending the information to eNOAD
        /// </summary>
        [XmlElement(ElementName = "SOURCE", Order = 0)]
        public Source Source
        {
            get { return _source; }
            set
            {
                // The comparison is by reference, not by content. Assigning the same instance, or
                // null when the field is already null, raises no event. Assigning a different
                // object with identical data still raises one. The same pattern is repeated in
                // every section setter.
                if (ReferenceEquals(value, _source)) { return; }
                _source = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Pulls the information about the notice
        /// </summary>
        [XmlElement(ElementName = "NOTICE_DETAILS", Order = 1)]
        public NoticeDetails NoticeDetails
        {
            get { return _noticeDetails; }
            set
            {
                if (ReferenceEquals(value, _noticeDetails)) { return; }
                _noticeDetails = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Pulls the information about the voyage
        /// </summary>
       [XmlElement(ElementName = "VOYAGE", Order = 2)]
        public Voyage Voyage
        {
            get { return _voyage; }
            set
            {
                if (ReferenceEquals(value, _voyage)) { return; }
                _voyage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Pulls the information about the vessel
        /// </summary>
        [XmlElement(ElementName = "VESSEL", Order = 3)]
        public Vessel Vessel
        {
            get { return _vessel; }
            set
            {
                if (ReferenceEquals(value, _vessel)) { return; }
                _vessel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Pulls the information about the arrival and departure
        /// </summary>
        [XmlElement(ElementName = "ARRIVE_DEPART", Order = 4)]
        public ArriveDepart ArriveDepart
        {
            get { return _arriveDepart; }
            set
            {
                if (ReferenceEquals(value, _arriveDepart)) { return; }
                _arriveDepart = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Pulls the information about the cargo
        /// </summary>
        [XmlElement(ElementName = "CARGO", Order = 5)]
        public Cargo Cargo
        {
            get { return _cargo; }
            set
            {
                if (ReferenceEquals(value, _cargo)) { return; }
                _cargo = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Pulls the information about incomeing crew at the last port
        /// </summary>
        [XmlElement(ElementName = "CDC_LIST", Order = 6)]
        public CdcList CdcList
        {
            get { return _cdcList; }
            set
            {
                if (ReferenceEquals(value, _cdcList)) { return; }
                _cdcList = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Pulls the information about any exceptional previous ports this arrival visited
        /// </summary>
        [XmlElement(ElementName = "PREVIOUS_FOREIGN_PORT_LIST", Order = 7)]
        public PreviousForeignPortList PreviousForeignPortList
        {
            get { return _previousForeignPortList; }
            set
            {
                if (ReferenceEquals(value, _previousForeignPortList)) { return; }
                _previousForeignPortList = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Pulls the information about the crew members of this vessel
        /// </summary>
        [XmlElement(ElementName = "CREW_LIST", Order = 8)]
        public CrewList CrewList
        {
            get { return _crewList; }
            set
            {
                if (ReferenceEquals(value, _crewList)) { return; }
                _crewList = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Pulls the information about any additional passengers on board this vessel
        /// </summary>
        [XmlElement(ElementName = "NONCREW_LIST", Order = 9)]
        public NoncrewList NoncrewList
        {
            get { return _noncrewList; }
            set
            {
                if (ReferenceEquals(value, _noncrewList)) { return; }
                _noncrewList = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Any extra elements
        /// </summary>
        [XmlElement(ElementName = "EXPANSION", Order = 10)]
        public Expansion Expansion
        {
            get { return _expansion; }
            set
            {
                if (ReferenceEquals(value, _expansion)) { return; }
                _expansion = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This is an iterator, so nothing is checked until the result is enumerated. Each
        /// enumeration reads the current property values again. Messages come out section by
        /// section, in the same order as the XML elements (SOURCE through EXPANSION).
        /// </summary>
        public IEnumerable<string> Validate()
        {
            if (Source != null)
                foreach (var item in Source.Validate())
                    yield return item;

            // Required sections first yield the result of RequireNotNull for the section itself.
            // Only if the section is non-null do they descend into its own Validate. The null
            // guard is still needed because the setters accept null.
            yield return ValidationHelper.RequireNotNull(NoticeDetails, nameof(NoticeDetails));
            if (NoticeDetails != null)
                foreach (var item in NoticeDetails.Validate())
                    yield return item;

            yield return ValidationHelper.RequireNotNull(Voyage, nameof(Voyage));
            if (Voyage != null)
                foreach (var item in Voyage.Validate())
                    yield return item;

            yield return ValidationHelper.RequireNotNull(Vessel, nameof(Vessel));
            if (Vessel != null)
                foreach (var item in Vessel.Validate())
                    yield return item;

            yield return ValidationHelper.RequireNotNull(ArriveDepart, nameof(ArriveDepart));
            if (ArriveDepart != null)
                foreach (var item in ArriveDepart.Validate())
                    yield return item;

            yield return ValidationHelper.RequireNotNull(Cargo, nameof(Cargo));
            if (Cargo != null)
                foreach (var item in Cargo.Validate())
                    yield return item;

            // Optional sections yield no presence check. Their contents are validated only when
            // they have been set.
            if (CdcList != null)
                foreach (var item in CdcList.Validate())
                    yield return item;

            if (PreviousForeignPortList != null)
                foreach (var item in PreviousForeignPortList.Validate())
                    yield return item;

            yield return ValidationHelper.RequireNotNull(CrewList, nameof(CrewList));
            if (CrewList != null)
                foreach (var item in CrewList.Validate())
                    yield return item;

            if (NoncrewList != null)
                foreach (var item in NoncrewList.Validate())
                    yield return item;

            if (Expansion != null)
                foreach (var item in Expansion.Validate())
                    yield return item;
        }

        /// <summary>
        /// Raised by every section setter with the property name, for example "Cargo" when a new
        /// Cargo instance is assigned.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The CallerMemberName attribute supplies the name of the calling property when no
            // argument is passed. With no subscribers the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

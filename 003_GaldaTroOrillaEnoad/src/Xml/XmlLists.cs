/*
 * Loads the reference lists used by eNOAD notices from XML resources embedded in the assembly, and
 * exposes them through one shared instance. The static constructor builds that instance once. The
 * private constructor deserializes each resource with XmlSerializer into a list class, and then
 * copies that class's array into an ObservableCollection. Each collection starts with an empty
 * first entry so a selector can show no choice. The small classes after XmlLists define, through
 * their XmlRoot and XmlElement names, the XML shape each resource must have.
 */
using GaldaTro.Orilla.Enoad.Properties;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Xml.Serialization;

namespace GaldaTro.Orilla.Enoad.Xml
{
    /// <summary>
    /// Two views of every list are kept: the raw deserialized list objects and the
    /// ObservableCollections derived from them. Both are filled only in the constructor, and their
    /// setters are private.
    /// </summary>
    public class XmlLists
    {
        /// <summary>
        /// The type initializer runs once, before Instance is first read. Any exception thrown
        /// while loading a resource therefore surfaces as a TypeInitializationException, and later
        /// uses of the type fail as well.
        /// </summary>
        static XmlLists()
        {
            XmlLists.Instance = new XmlLists();
        }

        /// <summary>
        /// The constructor is private, so the static constructor is the only place an instance is
        /// created. Every list is loaded eagerly, even if only one is ever used.
        /// </summary>
        private XmlLists()
        {
            // Each string is a resource base name without ".xml". LoadXmlList adds the extension
            // and the namespace prefix. The root element of that resource must match the XmlRoot
            // of the requested type; for example, "Agency_List.xml" must have an Agency_List root
            // element.
            this.AgencyList = this.LoadXmlList<AgencyList>("Agency_List");
            this.CountryList = this.LoadXmlList<CountryList>("country_List");
            this.CrewTypeList = this.LoadXmlList<CrewTypeList>("Crew_Type_List");
            this.ForeignPortList = this.LoadXmlList<ForeignPortList>("Foreign_Port_List");
            this.FuelTypeList = this.LoadXmlList<FuelTypeList>("Fuel_Type_List");
            this.InaExemptionList = this.LoadXmlList<InaExemptionList>("INA_Exemptions_List");
            this.InterimIsscTypeList = this.LoadXmlList<InterimIsscTypeList>("Interim_ISSC_Type_List");
            this.IsscTypeList = this.LoadXmlList<IsscTypeList>("ISSC_Type_List");
            this.PersonIdTypeList = this.LoadXmlList<PersonIdTypeList>("Person_ID_Type_List");
            this.PortStateList = this.LoadXmlList<PortStateList>("Port_State_List");
            this.RsoList = this.LoadXmlList<RsoList>("RSO");
            this.SexList = this.LoadXmlList<SexList>("Sex_List");
            this.ShipIdTypeList = this.LoadXmlList<ShipIdTypeList>("Ship_ID_Type_List");
            this.StateList = this.LoadXmlList<StateList>("State_List");
            this.VesselClassificationList = this.LoadXmlList<VesselClassificationList>("Vessel_Classification_List");
            this.VesselSubtypeList = this.LoadXmlList<VesselSubtypeList>("Vessel_Subtype_List");
            this.VesselTypeList = this.LoadXmlList<VesselTypeList>("Vessel_Type_List");
            this.VisaStatusList = this.LoadXmlList<VisaStatusList>("Visa_Status_List");
            this.UNNumberList = this.LoadXmlList<UNNumberList>("UN_Number_List");
            this.MeasureList = this.LoadXmlList<MeasureList>("Measure_List");

            // This block must run after all the loads above, because it reads the array inside
            // each deserialized list object.
            Agencies = CreateObservableCollection(this.AgencyList.Agencies);
            Countries = CreateObservableCollection(this.CountryList.Countries);
            CrewTypes = CreateObservableCollection(this.CrewTypeList.CrewTypes);
            ForeignPorts = CreateObservableCollection(this.ForeignPortList.ForeignPorts);
            FuelTypes = CreateObservableCollection(this.FuelTypeList.FuelTypes);
            InaExemptions = CreateObservableCollection(this.InaExemptionList.InaExemptions);
            InterimIsscTypes = CreateObservableCollection(this.InterimIsscTypeList.InterimIsscTypes);
            IsscTypes = CreateObservableCollection(this.IsscTypeList.IsscTypes);
            PersonIdTypes = CreateObservableCollection(this.PersonIdTypeList.PersonIdTypes);
            PortStates = CreateObservableCollection(this.PortStateList.PortStates);
            Rsos = CreateObservableCollection(this.RsoList.Rsos);
            Sexes = CreateObservableCollection(this.SexList.Sexes);
            ShipIdTypes = CreateObservableCollection(this.ShipIdTypeList.ShipIdTypes);
            States = CreateObservableCollection(this.StateList.States);
            VesselClassifications = CreateObservableCollection(this.VesselClassificationList.Classifications);
            VesselSubtypes = CreateObservableCollection(this.VesselSubtypeList.VesselSubtypes);
            VesselTypes = CreateObservableCollection(this.VesselTypeList.VesselTypes);
            VisaStatuses = CreateObservableCollection(this.VisaStatusList.VisaStatuses);
            UNNumbers = CreateObservableCollection(this.UNNumberList.UNNumbers);
            Measures = CreateObservableCollection(this.MeasureList.Measures);


        }
        /// <summary>
        /// Each collection holds one more item than its source array, because index 0 is the
        /// default value. With a source array of 3 agencies, Agencies has 4 entries and the first
        /// is null.
        /// </summary>
        public ObservableCollection<string> Agencies { get; private set; }
        public ObservableCollection<Country> Countries { get; private set; }
        public ObservableCollection<string> CrewTypes { get; private set; }
        public ObservableCollection<ForeignPort> ForeignPorts { get; private set; }
        public ObservableCollection<FuelType> FuelTypes { get; private set; }
        public ObservableCollection<InaExemption> InaExemptions { get; private set; }
        public ObservableCollection<string> InterimIsscTypes { get; private set; }
        public ObservableCollection<string> IsscTypes { get; private set; }
        public ObservableCollection<string> PersonIdTypes { get; private set; }
        public ObservableCollection<PortState> PortStates { get; private set; }
        public ObservableCollection<Rso> Rsos { get; private set; }
        public ObservableCollection<Sex> Sexes { get; private set; }
        public ObservableCollection<string> ShipIdTypes { get; private set; }
        public ObservableCollection<State> States { get; private set; }
        public ObservableCollection<Classification> VesselClassifications { get; private set; }
        public ObservableCollection<VesselSubtype> VesselSubtypes { get; private set; }
        public ObservableCollection<VesselType> VesselTypes { get; private set; }
        public ObservableCollection<VisaStatus> VisaStatuses { get; private set; }
        public ObservableCollection<UNNumber> UNNumbers { get; private set; }
        public ObservableCollection<Measure> Measures { get; private set; }

        /// <summary>
        /// The ObservableCollection constructor copies the items. Later changes to the collection
        /// do not reach the deserialized array, and changes to the array do not reach the
        /// collection. A null array makes the constructor throw an ArgumentNullException, which
        /// aborts the whole load.
        /// </summary>
        private ObservableCollection<T> CreateObservableCollection<T>(IEnumerable<T> items, T nullItem = default(T))
        {
            var c = new ObservableCollection<T>(items);
            // The placeholder goes to the front so that it is the first choice shown. No caller
            // passes nullItem, so for these reference types the placeholder is always null.
            c.Insert(0, nullItem);

            return c;
        }
        /// <summary>
        /// The only entry point to the lists. It is assigned once by the static constructor.
        /// </summary>
        public static XmlLists Instance { get; private set; }

        /// <summary>
        /// Each call creates a new XmlSerializer for T and reads one embedded resource. The using
        /// block disposes the resource stream after deserializing.
        /// </summary>
        private T LoadXmlList<T>(string fileName)
        {
            // GetManifestResourceStream(Type, name) puts the type's namespace in front of the
            // name, here GaldaTro.Orilla.Enoad.Xml. The embedded files must therefore carry that
            // namespace prefix, even though this file sits in the Domain folder.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(GetType(), $"{fileName}.xml"))
            {
                var ser = new XmlSerializer(typeof(T));

                // The cast relies on T matching the root element. A mismatched root or malformed
                // XML makes Deserialize throw an InvalidOperationException.
                return (T)ser.Deserialize(stream);
            }
        }

        /// <summary>
        /// These raw objects are kept public next to the collections. Their arrays have no
        /// placeholder entry, so index 0 here is the first real item.
        /// </summary>
        public AgencyList AgencyList { get; private set; }
        public CountryList CountryList { get; private set; }
        public CrewTypeList CrewTypeList { get; private set; }
        public ForeignPortList ForeignPortList { get; private set; }
        public FuelTypeList FuelTypeList { get; private set; }
        public InaExemptionList InaExemptionList { get; private set; }
        public InterimIsscTypeList InterimIsscTypeList { get; private set; }
        public IsscTypeList IsscTypeList { get; private set; }
        public PersonIdTypeList PersonIdTypeList { get; private set; }
        public PortStateList PortStateList { get; private set; }
        public RsoList RsoList { get; private set; }
        public SexList SexList { get; private set; }
        public ShipIdTypeList ShipIdTypeList { get; private set; }
        public StateList StateList { get; private set; }
        public VesselClassificationList VesselClassificationList { get; private set; }
        public VesselSubtypeList VesselSubtypeList { get; private set; }
        public VesselTypeList VesselTypeList { get; private set; }
        public VisaStatusList VisaStatusList { get; private set; }
        public UNNumberList UNNumberList { get; private set; }
        public MeasureList MeasureList { get; private set; }
    }


    /// <summary>
    /// Lists of plain strings deserialize each repeated element's text into one array entry, for
    /// example every Agency element under Agency_List.
    /// </summary>
    [XmlRoot(ElementName = "Agency_List")]
    public class AgencyList
    {
        [XmlElement(ElementName = "Agency")]
        public string[] Agencies { get; set; }
    }


    [XmlRoot(ElementName = "Country_List")]
    public class CountryList
    {
        [XmlElement(ElementName = "Country")]
        public Country[] Countries { get; set; }
    }

    public class Country
    {
        [XmlElement(ElementName = "Country_Name")]
        public string CountryName { get; set; }

        [XmlElement(ElementName = "ISO_Code")]
        public string IsoCode { get; set; }
    }

    [XmlRoot(ElementName = "Crew_Type_List")]
    public class CrewTypeList
    {
        [XmlElement(ElementName = "Crew_Type")]
        public string[] CrewTypes { get; set; }
    }


    [XmlRoot(ElementName = "Foreign_Port_List")]
    public class ForeignPortList
    {
        [XmlElement(ElementName = "Foreign_Port")]
        public ForeignPort[] ForeignPorts { get; set; }
    }

    public class ForeignPort
    {
        [XmlElement(ElementName = "ISO_Code")]
        public string IsoCode { get; set; }

        [XmlElement(ElementName = "Port_Name")]
        public string PortName { get; set; }

        [XmlElement(ElementName = "UNLocation_Code")]
        public string UnLocationCode { get; set; }
    }


    [XmlRoot(ElementName = "Fuel_Type_List")]
    public class FuelTypeList
    {
        [XmlElement(ElementName = "Fuel_Type")]
        public FuelType[] FuelTypes { get; set; }
    }

    public class FuelType
    {
        [XmlElement(ElementName = "Fuel_Type_Desc")]
        public string FuelTypeDesc { get; set; }
    }

    /// <summary>
    /// The root element name differs from the resource name "INA_Exemptions_List". Deserialization
    /// only checks the element inside the file.
    /// </summary>
    [XmlRoot(ElementName = "INA_Exemptions")]
    public class InaExemptionList
    {
        [XmlElement(ElementName = "INA_Exemption")]
        public InaExemption[] InaExemptions { get; set; }
    }

    /// <summary>
    /// Properties without an XmlElement attribute map to child elements named exactly like the
    /// property, here Code and Description.
    /// </summary>
    public class InaExemption
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }


    [XmlRoot(ElementName = "Interim_ISSC_Type")]
    public class InterimIsscTypeList
    {
        [XmlElement(ElementName = "Interim_ISSC_Type_Desc")]
        public string[] InterimIsscTypes { get; set; }
    }


    [XmlRoot(ElementName = "ISSC_Type")]
    public class IsscTypeList
    {
        [XmlElement(ElementName = "ISSC_Type_Desc")]
        public string[] IsscTypes { get; set; }
    }


    /// <summary>
    /// PersonIdTypeList and ShipIdTypeList both read repeated ID_Type elements. They are told apart
    /// only by their root elements and their resource files.
    /// </summary>
    [XmlRoot(ElementName = "Person_ID_Type_List")]
    public class PersonIdTypeList
    {
        [XmlElement(ElementName = "ID_Type")]
        public string[] PersonIdTypes { get; set; }
    }


    /// <summary>
    /// The root element is Ports, and each Port element holds a state name and a port name.
    /// </summary>
    [XmlRoot(ElementName = "Ports")]
    public class PortStateList
    {
        [XmlElement(ElementName = "Port")]
        public PortState[] PortStates { get; set; }
    }

    public class PortState
    {
        [XmlElement(ElementName = "State_Name")]
        public string StateName { get; set; }

        [XmlElement(ElementName = "Port_Name")]
        public string PortName { get; set; }
    }


    [XmlRoot(ElementName = "RSO_List")]
    public class RsoList
    {
        [XmlElement(ElementName = "RSO")]
        public Rso[] Rsos { get; set; }
    }

    public class Rso
    {
        [XmlElement(ElementName = "RSO_Name")]
        public string Name { get; set; }
    }


    [XmlRoot(ElementName = "Sex_List")]
    public class SexList
    {
        [XmlElement(ElementName = "Sex")]
        public Sex[] Sexes { get; set; }
    }

    public class Sex
    {
        [XmlElement(ElementName = "Sex_Desc")]
        public string SexDesc { get; set; }
    }


    [XmlRoot(ElementName = "Ship_ID_Type_List")]
    public class ShipIdTypeList
    {
        [XmlElement(ElementName = "ID_Type")]
        public string[] ShipIdTypes { get; set; }
    }


    [XmlRoot(ElementName = "States")]
    public class StateList
    {
        [XmlElement(ElementName = "State")]
        public State[] States { get; set; }
    }

    public class State
    {
        [XmlElement(ElementName = "State_Name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "State_Abbr")]
        public string Abbreviation { get; set; }
    }


    [XmlRoot(ElementName = "Vessel_Classifications")]
    public class VesselClassificationList
    {
        [XmlElement(ElementName = "Classification")]
        public Classification[] Classifications { get; set; }
    }

    public class Classification
    {
        public string Description { get; set; }
    }


    [XmlRoot(ElementName = "Vessel_Types")]
    public class VesselTypeList
    {
        [XmlElement(ElementName = "Vessel_Type")]
        public VesselType[] VesselTypes { get; set; }
    }

    /// <summary>
    /// VesselClassification holds the classification text for a type. It is a plain string, not a
    /// reference to a Classification object, so any matching against VesselClassifications is by
    /// text.
    /// </summary>
    public class VesselType
    {
        public string VesselClassification { get; set; }
        public string Description { get; set; }
    }


    [XmlRoot(ElementName = "Vessel_Subtypes")]
    public class VesselSubtypeList
    {
        [XmlElement(ElementName = "Vessel_Subtype")]
        public VesselSubtype[] VesselSubtypes { get; set; }
    }

    /// <summary>
    /// A subtype names both its classification and its vessel type as plain strings, mirroring
    /// VesselType one level deeper.
    /// </summary>
    public class VesselSubtype
    {
        public string VesselClassification { get; set; }
        public string VesselType { get; set; }
        public string Description { get; set; }
    }


    [XmlRoot(ElementName = "VisaStatuses")]
    public class VisaStatusList
    {
        [XmlElement(ElementName = "Visa_Status")]
        public VisaStatus[] VisaStatuses { get; set; }
    }

    public class VisaStatus
    {
        public string Status { get; set; }
        public string Description { get; set; }
    }

    [XmlRoot(ElementName = "UN_Number_List")]
    public class UNNumberList
    {
        [XmlElement(ElementName = "UN_Number_PSN")]
        public UNNumber[] UNNumbers { get; set; }
    }

    /// <summary>
    /// The property names include underscores because, without XmlElement attributes, they must
    /// equal the element names UN_Number, Proper_Shipping_Name and UN_Number_Label.
    /// </summary>
    public class UNNumber
    {
        public string UN_Number { get; set; }
        public string Proper_Shipping_Name { get; set; }
        public string UN_Number_Label { get; set; }
    }

    [XmlRoot(ElementName = "Measure_List")]
    public class MeasureList
    {
        [XmlElement(ElementName = "Measure")]
        public Measure[] Measures { get; set; }
    }

    /// <summary>
    /// The properties map to the elements Measure_Name and Measure_Desc under each Measure element.
    /// </summary>
    public class Measure
    {
        public string Measure_Name { get; set; }
        public string Measure_Desc { get; set; }
    }
}

/*
 * Models the vessel section of a notice: identification, ownership, certificates, location,
 * compliance answers, tonnage and fuel types, each as an ordered XML element with change
 * notification. Nested sections are held as their own objects. Validate walks them and splices
 * their messages into its own sequence at their place in the field order. The constructor fills
 * the reporting party, location and fuel type list with empty instances. The three certificate
 * objects start null and are validated only once assigned.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

#endregion

namespace GaldaTro.Orilla.Enoad.Domain
{
    public class Vessel : INotifyPropertyChanged
    {
        private string _name;
        private string _callSign;
        private string _idNum;
        private string _idType;
        private string _class;
        private string _type;
        private string _subtype;
        private string _flag;
        private string _flagCode;
        private string _owner;
        private string _operator;
        private string _cofrOperator;
        private string _classSociety;
        private string _charterer;
        /// <summary>
        /// The certificate sections start null and may stay null. Validate skips a null certificate
        /// instead of passing it to RequireNotNull.
        /// </summary>
        private CompCert _compCert;
        private SftymgmtCert _sftymgmtCert;
        private Issc _issc;
        private string _oce;
        private string _oceDesc;
        private string _cvssaOnboard;
        private string _vesselResponsePlan;
        private string _vrpNumber;
        private string _vrpType;
        private string _longshoremanWorkDeclaration;
        private string _ina258ExemptionCode;
        private string _mmsiNumber;
        private string _lessThan300gt;
        /// <summary>
        /// Nullable, so an unset tonnage can be left out of the XML by
        /// ShouldSerializeVesselTonnage.
        /// </summary>
        private decimal? _vesselTonnage;
        private string _newBuild;
        #region Properties

        /// <summary>
        /// Order values 0 to 31 fix the element sequence. XmlSerializer requires Order on every
        /// serialized member once any member of the class uses it, so a new property needs one too.
        /// </summary>
        [XmlElement(ElementName = "NAME", Order = 0)]
        public string Name
        {
            get { return _name; }
            set
            {
                // This uses string equality, not reference equality, so assigning a copy of the
                // current name raises no event.
                if (value == _name) return;
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        [XmlElement(ElementName = "CALL_SIGN", Order = 1)]
        public string CallSign
        {
            get { return _callSign; }
            set
            {
                if (value == _callSign) return;
                _callSign = value;
                OnPropertyChanged("CallSign");
            }
        }

        [XmlElement(ElementName = "ID_NUM", Order = 2)]
        public string IdNum
        {
            get { return _idNum; }
            set
            {
                if (value == _idNum) return;
                _idNum = value;
                OnPropertyChanged("IdNum");
            }
        }

        [XmlElement(ElementName = "ID_TYPE", Order = 3)]
        public string IdType
        {
            get { return _idType; }
            set
            {
                if (value == _idType) return;
                _idType = value;
                OnPropertyChanged("IdType");
            }
        }

        [XmlElement(ElementName = "CLASS", Order = 4)]
        public string Class
        {
            get { return _class; }
            set
            {
                if (value == _class) return;
                _class = value;
                OnPropertyChanged("Class");
            }
        }

        [XmlElement(ElementName = "TYPE", Order = 5)]
        public string Type
        {
            get { return _type; }
            set
            {
                if (value == _type) return;
                _type = value;
                OnPropertyChanged("Type");
            }
        }

        [XmlElement(ElementName = "SUBTYPE", Order = 6)]
        public string Subtype
        {
            get { return _subtype; }
            set
            {
                if (value == _subtype) return;
                _subtype = value;
                OnPropertyChanged("Subtype");
            }
        }

        [XmlElement(ElementName = "FLAG", Order = 7)]
        public string Flag
        {
            get { return _flag; }
            set
            {
                if (value == _flag) return;
                _flag = value;
                OnPropertyChanged("Flag");
            }
        }

        [XmlElement(ElementName = "FLAG_CODE", Order = 8)]
        public string FlagCode
        {
            get { return _flagCode; }
            set
            {
                if (value == _flagCode) return;
                _flagCode = value;
                OnPropertyChanged("FlagCode");
            }
        }

        [XmlElement(ElementName = "OWNER", Order = 9)]
        public string Owner
        {
            get { return _owner; }
            set
            {
                if (value == _owner) return;
                _owner = value;
                OnPropertyChanged("Owner");
            }
        }

        [XmlElement(ElementName = "OPERATOR", Order = 10)]
        public string Operator
        {
            get { return _operator; }
            set
            {
                if (value == _operator) return;
                _operator = value;
                OnPropertyChanged("Operator");
            }
        }

        [XmlElement(ElementName = "COFR_OPERATOR", Order = 11)]
        public string CofrOperator
        {
            get { return _cofrOperator; }
            set
            {
                if (value == _cofrOperator) return;
                _cofrOperator = value;
                OnPropertyChanged("CofrOperator");
            }
        }

        [XmlElement(ElementName = "CLASS_SOCIETY", Order = 12)]
        public string ClassSociety
        {
            get { return _classSociety; }
            set
            {
                if (value == _classSociety) return;
                _classSociety = value;
                OnPropertyChanged("ClassSociety");
            }
        }

        [XmlElement(ElementName = "CHARTERER", Order = 13)]
        public string Charterer
        {
            get { return _charterer; }
            set
            {
                if (value == _charterer) return;
                _charterer = value;
                OnPropertyChanged("Charterer");
            }
        }

        /// <summary>
        /// The backing field is declared near the constructor at the end of the class and starts as
        /// an empty ReportingParty, not null.
        /// </summary>
        [XmlElement(ElementName = "REPORTING_PARTY", Order = 14)]
        public ReportingParty ReportingParty
        {
            get { return _reportingParty; }
            set
            {
                if (value == _reportingParty) return;
                _reportingParty = value;
                OnPropertyChanged("ReportingParty");
            }
        }

        [XmlElement(ElementName = "COMP_CERT", Order = 15)]
        public CompCert CompCert
        {
            get { return _compCert; }
            set
            {
                if (value == _compCert) return;
                _compCert = value;
                OnPropertyChanged("CompCert");
            }
        }

        [XmlElement(ElementName = "SFTYMGMT_CERT", Order = 16)]
        public SftymgmtCert SftymgmtCert
        {
            get { return _sftymgmtCert; }
            set
            {
                if (value == _sftymgmtCert) return;
                _sftymgmtCert = value;
                OnPropertyChanged("SftymgmtCert");
            }
        }

        [XmlElement(ElementName = "ISSC", Order = 17)]
        public Issc Issc
        {
            get { return _issc; }
            set
            {
                if (value == _issc) return;
                _issc = value;
                OnPropertyChanged("Issc");
            }
        }

        /// <summary>
        /// Starts as an empty VesselLoc. The setter accepts null, and Validate then gives
        /// RequireNotNull the null and skips the nested checks.
        /// </summary>
        [XmlElement(ElementName = "VESSEL_LOC", Order = 18)]
        public VesselLoc VesselLoc
        {
            get { return _vesselLoc; }
            set
            {
                if (value == _vesselLoc) return;
                _vesselLoc = value;
                OnPropertyChanged("VesselLoc");
            }
        }

        [XmlElement(ElementName = "OCE", Order = 19)]
        public string Oce
        {
            get { return _oce; }
            set
            {
                if (value == _oce) return;
                _oce = value;
                OnPropertyChanged("Oce");
            }
        }

        [XmlElement(ElementName = "OCE_DESC", Order = 20)]
        public string OceDesc
        {
            get { return _oceDesc; }
            set
            {
                if (value == _oceDesc) return;
                _oceDesc = value;
                OnPropertyChanged("OceDesc");
            }
        }

        [XmlElement(ElementName = "CVSSA_ONBOARD", Order = 21)]
        public string CvssaOnboard
        {
            get { return _cvssaOnboard; }
            set
            {
                if (value == _cvssaOnboard) return;
                _cvssaOnboard = value;
                OnPropertyChanged("CvssaOnboard");
            }
        }

        [XmlElement(ElementName = "VESSEL_RESPONSE_PLAN", Order = 22)]
        public string VesselResponsePlan
        {
            get { return _vesselResponsePlan; }
            set
            {
                if (value == _vesselResponsePlan) return;
                _vesselResponsePlan = value;
                OnPropertyChanged("VesselResponsePlan");
            }
        }

        [XmlElement(ElementName = "VRP_NUMBER", Order = 23)]
        public string VrpNumber
        {
            get { return _vrpNumber; }
            set
            {
                if (value == _vrpNumber) return;
                _vrpNumber = value;
                OnPropertyChanged("VrpNumber");
            }
        }

        [XmlElement(ElementName = "VRP_TYPE", Order = 24)]
        public string VrpType
        {
            get { return _vrpType; }
            set
            {
                if (value == _vrpType) return;
                _vrpType = value;
                OnPropertyChanged("VrpType");
            }
        }

        [XmlElement(ElementName = "LONGSHOREMAN_WORK_DECLARATION", Order = 25)]
        public string LongshoremanWorkDeclaration
        {
            get { return _longshoremanWorkDeclaration; }
            set
            {
                if (value == _longshoremanWorkDeclaration) return;
                _longshoremanWorkDeclaration = value;
                OnPropertyChanged("LongshoremanWorkDeclaration");
            }
        }

        [XmlElement(ElementName = "INA258_EXEMPTION_CODE", Order = 26)]
        public string Ina258ExemptionCode
        {
            get { return _ina258ExemptionCode; }
            set
            {
                if (value == _ina258ExemptionCode) return;
                _ina258ExemptionCode = value;
                OnPropertyChanged("Ina258ExemptionCode");
            }
        }

        [XmlElement(ElementName = "MMSI_NUMBER", Order = 27)]
        public string MmsiNumber
        {
            get { return _mmsiNumber; }
            set
            {
                if (value == _mmsiNumber) return;
                _mmsiNumber = value;
                OnPropertyChanged("MmsiNumber");
            }
        }

        [XmlElement(ElementName = "LESS_THAN_300GT", Order = 28)]
        public string LessThan300gt
        {
            get { return _lessThan300gt; }
            set
            {
                if (value == _lessThan300gt) return;
                _lessThan300gt = value;
                OnPropertyChanged("LessThan300gt");
            }
        }

        /// <summary>
        /// The empty tag &lt;VESSEL_TONNAGE/&gt; is left out when the value is null,
        /// because the schema demands that when VESSEL_TONNAGE is provided, it must
        /// be at least 1. The `XmlSerializer` checks the `ShouldSerialize` method for this.
        /// </summary>
        [XmlElement(ElementName = "VESSEL_TONNAGE", Order = 29)]
        public decimal? VesselTonnage
        {
            get { return _vesselTonnage; }
            set
            {
                if (value == _vesselTonnage) return;
                _vesselTonnage = value;
                OnPropertyChanged("VesselTonnage");
            }
        }

        /// <summary>
        /// XmlSerializer finds this method by its ShouldSerialize-plus-property-name pattern. If
        /// VesselTonnage is renamed without renaming this method, the tonnage is always serialized,
        /// null included.
        /// </summary>
        public bool ShouldSerializeVesselTonnage() {
            return VesselTonnage.HasValue;
        }

        [XmlElement(ElementName = "NEW_BUILD", Order = 30)]
        public string NewBuild
        {
            get { return _newBuild; }
            set
            {
                if (value == _newBuild) return;
                _newBuild = value;
                OnPropertyChanged("NewBuild");
            }
        }

        /// <summary>
        /// Starts as an empty FuelTypeList whose collection is also empty, so a new vessel
        /// serializes a FUEL_TYPE_LIST element with no FUEL_TYPE children.
        /// </summary>
        [XmlElement(ElementName = "FUEL_TYPE_LIST", Order = 31)]
        public FuelTypeList FuelTypeList
        {
            get { return _fuelTypeList; }
            set
            {
                if (value == _fuelTypeList) return;
                _fuelTypeList = value;
                OnPropertyChanged("FuelTypeList");
            }
        }
		
		#endregion
        

        /// <summary>
        /// This is a lazy iterator: no property is read until enumeration, so the values checked
        /// are those present at enumeration time, not at the call. Each field check yields exactly
        /// one helper result whatever its outcome. Each nested section adds however many results
        /// its own Validate returns.
        /// </summary>
        public IEnumerable<string> Validate()
        {
            yield return ValidationHelper.RequireNotNull(Name, "Name");
            // Checks on one field run in a fixed order: null, then length limits, then pattern.
            // Optional fields such as Class, Type and Subtype skip the null check and get only a
            // length limit.
            yield return ValidationHelper.RequireMaxLength(Name, 100, "Name");
            // The character class allows letters, digits, parentheses, period, hash, double quote,
            // backslash, forward slash, whitespace, hyphen and apostrophe. The backslash pairs in
            // the C# literal become the regex escapes for a literal backslash and slash.
            yield return ValidationHelper.RequirePattern(Name, "[a-zA-Z0-9().#\"\\\\\\/\\s\\-\\']+", "Name");
            yield return ValidationHelper.RequireNotNull(CallSign, "CallSign");
            yield return ValidationHelper.RequireMaxLength(CallSign, 30, "CallSign");
            yield return ValidationHelper.RequirePattern(CallSign, "[a-zA-Z0-9\\-\\s\\\\\\/]+", "CallSign");
            yield return ValidationHelper.RequireNotNull(IdNum, "IdNum");
            yield return ValidationHelper.RequireMaxLength(IdNum, 30, "IdNum");
            // IdNum gets both bounds, 5 and 30. A four-character id such as "1234" is below the
            // minimum passed here even though it suits the character class.
            yield return ValidationHelper.RequireMinLength(IdNum, 5, "IdNum");
            yield return ValidationHelper.RequirePattern(IdNum, "[a-zA-Z0-9\\s\\\\\\/]+", "IdNum");
            yield return ValidationHelper.RequireNotNull(IdType, "IdType");
            yield return ValidationHelper.RequireMaxLength(IdType, 50, "IdType");
            yield return ValidationHelper.RequireMaxLength(Class, 100, "Class");
            yield return ValidationHelper.RequireMaxLength(Type, 100, "Type");
            yield return ValidationHelper.RequireMaxLength(Subtype, 100, "Subtype");
            yield return ValidationHelper.RequireNotNull(Flag, "Flag");
            yield return ValidationHelper.RequireMaxLength(Flag, 255, "Flag");
            yield return ValidationHelper.RequireNotNull(FlagCode, "FlagCode");
            yield return ValidationHelper.RequireMaxLength(FlagCode, 2, "FlagCode");
            yield return ValidationHelper.RequireNotNull(Owner, "Owner");
            yield return ValidationHelper.RequireMaxLength(Owner, 100, "Owner");
            // Owner, Operator, CofrOperator and Charterer share this character class. Compared
            // with the Name class it adds comma, ampersand, semicolon and plus, and drops hash.
            yield return ValidationHelper.RequirePattern(Owner, "[a-zA-Z0-9().,&\";\\+\\s\\'\\-\\\\\\/]+", "Owner");
            yield return ValidationHelper.RequireNotNull(Operator, "Operator");
            yield return ValidationHelper.RequireMaxLength(Operator, 100, "Operator");
            yield return ValidationHelper.RequirePattern(Operator, "[a-zA-Z0-9().,&\";\\+\\s\\'\\-\\\\\\/]+", "Operator");
            // CofrOperator has no null check, and its length limit is 150 instead of the 100 used
            // for Owner and Operator.
            yield return ValidationHelper.RequireMaxLength(CofrOperator, 150, "CofrOperator");
            yield return ValidationHelper.RequirePattern(CofrOperator, "[a-zA-Z0-9().,&\";\\+\\s\\'\\-\\\\\\/]+", "CofrOperator");
            yield return ValidationHelper.RequireNotNull(ClassSociety, "ClassSociety");
            yield return ValidationHelper.RequireMaxLength(ClassSociety, 100, "ClassSociety");
            yield return ValidationHelper.RequireNotNull(Charterer, "Charterer");
            yield return ValidationHelper.RequireMaxLength(Charterer, 100, "Charterer");
            yield return ValidationHelper.RequirePattern(Charterer, "[a-zA-Z0-9().,&\";\\+\\s\\'\\-\\\\\\/]+", "Charterer");
            // The null check on the section comes before its nested messages. When the section is
            // null, the null-check result is the only element yielded for it.
            yield return ValidationHelper.RequireNotNull(ReportingParty, "ReportingParty");
            if (ReportingParty != null)
                foreach (var message in ReportingParty.Validate())
                    yield return message;
            // CompCert, SftymgmtCert and Issc get no RequireNotNull call, so a vessel without them
            // yields nothing for them.
            if (CompCert != null)
                foreach (var message in CompCert.Validate())
                    yield return message;
            if (SftymgmtCert != null)
                foreach (var message in SftymgmtCert.Validate())
                    yield return message;
            if (Issc != null)
                foreach (var message in Issc.Validate())
                    yield return message;
            yield return ValidationHelper.RequireNotNull(VesselLoc, "VesselLoc");
            if (VesselLoc != null)
                foreach (var message in VesselLoc.Validate())
                    yield return message;
            yield return ValidationHelper.RequireNotNull(Oce, "Oce");
            yield return ValidationHelper.RequireMaxLength(Oce, 30, "Oce");
            // The three accepted phrases are at most 15 characters ("Not Operational"), so the 30
            // limit above matters only for other values.
            yield return ValidationHelper.RequirePattern(Oce, "(Operational|Not Operational|Not Required)", "Oce");
            yield return ValidationHelper.RequireMaxLength(OceDesc, 250, "OceDesc");
            yield return ValidationHelper.RequireNotNull(CvssaOnboard, "CvssaOnboard");
            yield return ValidationHelper.RequirePattern(CvssaOnboard, "(Yes|No)", "CvssaOnboard");
            yield return ValidationHelper.RequireNotNull(VesselResponsePlan, "VesselResponsePlan");
            yield return ValidationHelper.RequirePattern(VesselResponsePlan, "(Yes|No)", "VesselResponsePlan");
            // VrpNumber and VrpType get no null check. A given plan number is checked against a
            // 7-character limit and a digits-only pattern, which "1234567" meets.
            yield return ValidationHelper.RequireMaxLength(VrpNumber, 7, "VrpNumber");
            yield return ValidationHelper.RequirePattern(VrpNumber, "[0-9]+", "VrpNumber");
            yield return ValidationHelper.RequirePattern(VrpType, "(TANK|NONTANK)", "VrpType");
            yield return ValidationHelper.RequireNotNull(LongshoremanWorkDeclaration, "LongshoremanWorkDeclaration");
            yield return ValidationHelper.RequirePattern(LongshoremanWorkDeclaration, "(NOT APPLICABLE|NOT PROVIDED|Yes|No)", "LongshoremanWorkDeclaration");
            yield return ValidationHelper.RequireMaxLength(Ina258ExemptionCode, 10, "Ina258ExemptionCode");
            yield return ValidationHelper.RequireMaxLength(MmsiNumber, 9, "MmsiNumber");
            // Maximum and minimum are both 9, so only nine-character values fall within the length
            // range. "123456789" also matches the nine-digit pattern.
            yield return ValidationHelper.RequireMinLength(MmsiNumber, 9, "MmsiNumber");
            yield return ValidationHelper.RequirePattern(MmsiNumber, "[0-9]{9}", "MmsiNumber");
            yield return ValidationHelper.RequireNotNull(LessThan300gt, "LessThan300gt");
            yield return ValidationHelper.RequirePattern(LessThan300gt, "(Yes|No)", "LessThan300gt");
            // The bounds 1 and 9999999 are parsed from strings on each enumeration. Because they
            // are plain digits with no separators, they parse to the same values under any
            // culture. A null tonnage reaches both helpers as null, the same case in which
            // ShouldSerializeVesselTonnage leaves the element out.
            yield return ValidationHelper.RequireMaxInclusive(VesselTonnage, decimal.Parse("9999999"), "VesselTonnage");
            yield return ValidationHelper.RequireMinInclusive(VesselTonnage, decimal.Parse("1"), "VesselTonnage");
            yield return ValidationHelper.RequireNotNull(NewBuild, "NewBuild");
            yield return ValidationHelper.RequirePattern(NewBuild, "(Yes|No)", "NewBuild");
            // Fuel type messages come last. A null list is skipped with no null-check result,
            // unlike ReportingParty and VesselLoc.
            if (FuelTypeList != null)
                foreach (var message in FuelTypeList.Validate())
                    yield return message;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) {
            PropertyChangedEventHandler changed = PropertyChanged;
            changed?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// These are the backing fields for the three sections the constructor creates. The
        /// properties above use them even though they are declared after those properties.
        /// </summary>
        private ReportingParty _reportingParty;
        private VesselLoc _vesselLoc;
        private FuelTypeList _fuelTypeList;
        /// <summary>
        /// Creating these sections means a default vessel gives RequireNotNull real objects for
        /// ReportingParty and VesselLoc, and the nested Validate calls run against empty sections
        /// rather than being skipped.
        /// </summary>
        public Vessel()
        {
            _reportingParty = new ReportingParty
            {

            };
            _vesselLoc = new VesselLoc
            {

            };
            _fuelTypeList = new FuelTypeList
            {

            };
        }
    }
}

/*
 * Crew holds one crew member's record as forty bindable properties that the XmlSerializer writes
 * as upper-case child elements in a fixed sequence. Every setter stores the new value and raises
 * PropertyChanged only when the value actually differs. Two date properties have ShouldSerialize
 * methods, so their elements are left out of the XML when they are null. Validate runs an ordered
 * list of not-null, length, pattern and date-range checks through ValidationHelper and yields one
 * result per check. It reads the property values only while the caller enumerates it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
	/// <summary>
	/// Every serialized property carries an explicit Order from 0 to 39, and the XmlSerializer
	/// rejects the type if Order is set on some element members but not all, so any new property
	/// needs an Order as well.
	/// </summary>
	public class Crew : INotifyPropertyChanged
	{
		/// <summary>
		/// Each backing field is read and written only through its property, so a change made
		/// through a property is never missed by a PropertyChanged listener.
		/// </summary>
		private string _position;
		private string _longshoremanWorkDeclaration;
		private string _lastName;
		private string _firstName;
		private string _middleName;
		/// <summary>
		/// The four date fields are nullable, so an unset date stays null rather than becoming
		/// DateTime.MinValue.
		/// </summary>
		private DateTime? _birthDt;
		private string _sex;
		private string _nationality;
		private string _nationalityCode;
		private string _countryResidence;
		private string _countryResidenceCode;
		private string _idType;
		private string _idNum;
		private string _idCountry;
		private string _idCountryCode;
		private DateTime? _idExpirationDt;
		private string _embarkCountry;
		private string _embarkCountryCode;
		private string _embarkState;
		private string _embarkPortName;
		private string _embarkPortCode;
		private string _embarkPlace;
		private DateTime? _embarkDate;
		private string _debarkCountry;
		private string _debarkCountryCode;
		private string _debarkState;
		private string _debarkPortName;
		private string _debarkPortCode;
		private string _debarkPlace;
		private DateTime? _debarkDate;
		private string _cabinNumber;
		private string _primaryContactPhone;
		private string _secondaryContactPhone;
		private string _usAddressStreet;
		private string _usAddressCity;
		private string _usAddressState;
		private string _usAddressZip;
		private string _visaStatus;
		private string _visaFoilNumber;
		private string _visaControlNumber;

		/// <summary>
		/// The ElementName is the tag written to and read from the XML, and Order fixes its
		/// position among the siblings, so renaming the C# property leaves the XML unchanged.
		/// </summary>
		[XmlElement(ElementName = "POSITION", Order = 0)]
		public string Position
		{
			get { return _position; }
			set
			{
				// An equal value returns early, so assigning the same value again raises no
				// PropertyChanged event and does not refresh bound views; string == compares the
				// text, so an equal but separate string also counts as unchanged.
				if (value == _position)
					return;

				_position = value;
				// CallerMemberName fills in "Position" here, so each setter reports its own
				// property name without passing a literal.
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "LONGSHOREMAN_WORK_DECLARATION", Order = 1)]
		public string LongshoremanWorkDeclaration
		{
			get { return _longshoremanWorkDeclaration; }
			set
			{
				if (value == _longshoremanWorkDeclaration)
					return;

				_longshoremanWorkDeclaration = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "LAST_NAME", Order = 2)]
		public string LastName
		{
			get { return _lastName; }
			set
			{
				if (value == _lastName)
					return;

				_lastName = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "FIRST_NAME", Order = 3)]
		public string FirstName
		{
			get { return _firstName; }
			set
			{
				if (value == _firstName)
					return;

				_firstName = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "MIDDLE_NAME", Order = 4)]
		public string MiddleName
		{
			get { return _middleName; }
			set
			{
				if (value == _middleName)
					return;

				_middleName = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// DataType "date" makes the serializer write only the calendar date (for example
		/// 1980-05-17), so any time-of-day part of the value is lost in the XML.
		/// </summary>
		[XmlElement(ElementName = "BIRTH_DT", DataType = "date", Order = 5)]
		public DateTime? BirthDt
		{
			get { return _birthDt; }
			set
			{
				// Lifted DateTime? equality counts two nulls as equal and compares two values by
				// their ticks, so null to null is no change but null to a date is one.
				if (value == _birthDt)
					return;

				_birthDt = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "SEX", Order = 6)]
		public string Sex
		{
			get { return _sex; }
			set
			{
				if (value == _sex)
					return;

				_sex = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "NATIONALITY", Order = 7)]
		public string Nationality
		{
			get { return _nationality; }
			set
			{
				if (value == _nationality)
					return;

				_nationality = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "NATIONALITY_CODE", Order = 8)]
		public string NationalityCode
		{
			get { return _nationalityCode; }
			set
			{
				if (value == _nationalityCode)
					return;

				_nationalityCode = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "COUNTRY_RESIDENCE", Order = 9)]
		public string CountryResidence
		{
			get { return _countryResidence; }
			set
			{
				if (value == _countryResidence)
					return;

				_countryResidence = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "COUNTRY_RESIDENCE_CODE", Order = 10)]
		public string CountryResidenceCode
		{
			get { return _countryResidenceCode; }
			set
			{
				if (value == _countryResidenceCode)
					return;

				_countryResidenceCode = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "ID_TYPE", Order = 11)]
		public string IdType
		{
			get { return _idType; }
			set
			{
				if (value == _idType)
					return;

				_idType = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "ID_NUM", Order = 12)]
		public string IdNum
		{
			get { return _idNum; }
			set
			{
				if (value == _idNum)
					return;

				_idNum = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "ID_COUNTRY", Order = 13)]
		public string IdCountry
		{
			get { return _idCountry; }
			set
			{
				if (value == _idCountry)
					return;

				_idCountry = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "ID_COUNTRY_CODE", Order = 14)]
		public string IdCountryCode
		{
			get { return _idCountryCode; }
			set
			{
				if (value == _idCountryCode)
					return;

				_idCountryCode = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "ID_EXPIRATION_DT", DataType = "date", Order = 15)]
		public DateTime? IdExpirationDt
		{
			get { return _idExpirationDt; }
			set
			{
				if (value == _idExpirationDt)
					return;

				_idExpirationDt = value;
				OnPropertyChanged();
			}
		}
		/// <summary>
		/// The XmlSerializer calls ShouldSerializeIdExpirationDt before writing, and a false result
		/// drops the ID_EXPIRATION_DT element completely while the value is null.
		/// </summary>
		public bool ShouldSerializeIdExpirationDt()
		{
			return IdExpirationDt.HasValue;
		}

		[XmlElement(ElementName = "EMBARK_COUNTRY", Order = 16)]
		public string EmbarkCountry
		{
			get { return _embarkCountry; }
			set
			{
				if (value == _embarkCountry)
					return;

				_embarkCountry = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "EMBARK_COUNTRY_CODE", Order = 17)]
		public string EmbarkCountryCode
		{
			get { return _embarkCountryCode; }
			set
			{
				if (value == _embarkCountryCode)
					return;

				_embarkCountryCode = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "EMBARK_STATE", Order = 18)]
		public string EmbarkState
		{
			get { return _embarkState; }
			set
			{
				if (value == _embarkState)
					return;

				_embarkState = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "EMBARK_PORT_NAME", Order = 19)]
		public string EmbarkPortName
		{
			get { return _embarkPortName; }
			set
			{
				if (value == _embarkPortName)
					return;

				_embarkPortName = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "EMBARK_PORT_CODE", Order = 20)]
		public string EmbarkPortCode
		{
			get { return _embarkPortCode; }
			set
			{
				if (value == _embarkPortCode)
					return;

				_embarkPortCode = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "EMBARK_PLACE", Order = 21)]
		public string EmbarkPlace
		{
			get { return _embarkPlace; }
			set
			{
				if (value == _embarkPlace)
					return;

				_embarkPlace = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// EmbarkDate, like BirthDt, has no ShouldSerialize method, so its element is still written
		/// when the value is null.
		/// </summary>
		[XmlElement(ElementName = "EMBARK_DATE", DataType = "date", Order = 22)]
		public DateTime? EmbarkDate
		{
			get { return _embarkDate; }
			set
			{
				if (value == _embarkDate)
					return;

				_embarkDate = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "DEBARK_COUNTRY", Order = 23)]
		public string DebarkCountry
		{
			get { return _debarkCountry; }
			set
			{
				if (value == _debarkCountry)
					return;

				_debarkCountry = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "DEBARK_COUNTRY_CODE", Order = 24)]
		public string DebarkCountryCode
		{
			get { return _debarkCountryCode; }
			set
			{
				if (value == _debarkCountryCode)
					return;

				_debarkCountryCode = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "DEBARK_STATE", Order = 25)]
		public string DebarkState
		{
			get { return _debarkState; }
			set
			{
				if (value == _debarkState)
					return;

				_debarkState = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "DEBARK_PORT_NAME", Order = 26)]
		public string DebarkPortName
		{
			get { return _debarkPortName; }
			set
			{
				if (value == _debarkPortName)
					return;

				_debarkPortName = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "DEBARK_PORT_CODE", Order = 27)]
		public string DebarkPortCode
		{
			get { return _debarkPortCode; }
			set
			{
				if (value == _debarkPortCode)
					return;

				_debarkPortCode = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "DEBARK_PLACE", Order = 28)]
		public string DebarkPlace
		{
			get { return _debarkPlace; }
			set
			{
				if (value == _debarkPlace)
					return;

				_debarkPlace = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "DEBARK_DATE", DataType = "date", Order = 29)]
		public DateTime? DebarkDate
		{
			get { return _debarkDate; }
			set
			{
				if (value == _debarkDate)
					return;

				_debarkDate = value;
				OnPropertyChanged();
			}
		}
		/// <summary>
		/// Like ShouldSerializeIdExpirationDt, this leaves DEBARK_DATE out of the output whenever
		/// DebarkDate is null.
		/// </summary>
		public bool ShouldSerializeDebarkDate()
		{
			return DebarkDate.HasValue;
		}

		[XmlElement(ElementName = "CABIN_NUMBER", Order = 30)]
		public string CabinNumber
		{
			get { return _cabinNumber; }
			set
			{
				if (value == _cabinNumber)
					return;

				_cabinNumber = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "PRIMARY_CONTACT_PHONE", Order = 31)]
		public string PrimaryContactPhone
		{
			get { return _primaryContactPhone; }
			set
			{
				if (value == _primaryContactPhone)
					return;

				_primaryContactPhone = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "SECONDARY_CONTACT_PHONE", Order = 32)]
		public string SecondaryContactPhone
		{
			get { return _secondaryContactPhone; }
			set
			{
				if (value == _secondaryContactPhone)
					return;

				_secondaryContactPhone = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "US_ADDRESS_STREET", Order = 33)]
		public string UsAddressStreet
		{
			get { return _usAddressStreet; }
			set
			{
				if (value == _usAddressStreet)
					return;

				_usAddressStreet = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "US_ADDRESS_CITY", Order = 34)]
		public string UsAddressCity
		{
			get { return _usAddressCity; }
			set
			{
				if (value == _usAddressCity)
					return;

				_usAddressCity = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "US_ADDRESS_STATE", Order = 35)]
		public string UsAddressState
		{
			get { return _usAddressState; }
			set
			{
				if (value == _usAddressState)
					return;

				_usAddressState = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "US_ADDRESS_ZIP", Order = 36)]
		public string UsAddressZip
		{
			get { return _usAddressZip; }
			set
			{
				if (value == _usAddressZip)
					return;

				_usAddressZip = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "VISA_STATUS", Order = 37)]
		public string VisaStatus
		{
			get { return _visaStatus; }
			set
			{
				if (value == _visaStatus)
					return;

				_visaStatus = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "VISA_FOIL_NUMBER", Order = 38)]
		public string VisaFoilNumber
		{
			get { return _visaFoilNumber; }
			set
			{
				if (value == _visaFoilNumber)
					return;

				_visaFoilNumber = value;
				OnPropertyChanged();
			}
		}

		[XmlElement(ElementName = "VISA_CONTROL_NUMBER", Order = 39)]
		public string VisaControlNumber
		{
			get { return _visaControlNumber; }
			set
			{
				if (value == _visaControlNumber)
					return;

				_visaControlNumber = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Because this is an iterator, no check runs until the caller enumerates the result, the
		/// values read are the ones current at that moment, and enumerating a second time runs
		/// every check again; the results come out in the order written here, one for each yield.
		/// </summary>
		public IEnumerable<string> Validate()
		{
			// Required fields get RequireNotNull before their other checks, so a null value gives
			// its not-null result first, followed by the length and pattern results for the same
			// field.
			yield return ValidationHelper.RequireNotNull(Position, "Position");
			yield return ValidationHelper.RequireMaxLength(Position, 50, "Position");
			// LongshoremanWorkDeclaration has no not-null check, only the pattern with the three
			// alternatives NOT PROVIDED, Yes and No.
			yield return ValidationHelper.RequirePattern(LongshoremanWorkDeclaration, "(NOT PROVIDED|Yes|No)", "LongshoremanWorkDeclaration");
			yield return ValidationHelper.RequireNotNull(LastName, "LastName");
			yield return ValidationHelper.RequirePattern(LastName, "[a-zA-Z0-9.,`\\s\\'\\-]+", "LastName");
			yield return ValidationHelper.RequireMaxLength(LastName, 50, "LastName");
			yield return ValidationHelper.RequireNotNull(FirstName, "FirstName");
			yield return ValidationHelper.RequirePattern(FirstName, "[a-zA-Z0-9.,`\\s\\'\\-]+", "FirstName");
			yield return ValidationHelper.RequireMaxLength(FirstName, 50, "FirstName");
			// MiddleName gets the same pattern and 50-character limit as the other names but no
			// not-null check.
			yield return ValidationHelper.RequirePattern(MiddleName, "[a-zA-Z0-9.,`\\s\\'\\-]+", "MiddleName");
			yield return ValidationHelper.RequireMaxLength(MiddleName, 50, "MiddleName");
			yield return ValidationHelper.RequireNotNull(BirthDt, "BirthDt");
			// Each date property that is checked gets the same pair of bounds, 9999-12-31 as the
			// upper and 1755-01-01 as the lower, both parsed from literal strings.
			yield return ValidationHelper.RequireMaxInclusive(BirthDt, DateTime.Parse("9999-12-31"), "BirthDt");
			yield return ValidationHelper.RequireMinInclusive(BirthDt, DateTime.Parse("1755-01-01"), "BirthDt");
			yield return ValidationHelper.RequireNotNull(Sex, "Sex");
			yield return ValidationHelper.RequirePattern(Sex, "(Male|Female)", "Sex");
			yield return ValidationHelper.RequireNotNull(Nationality, "Nationality");
			yield return ValidationHelper.RequireMaxLength(Nationality, 255, "Nationality");
			yield return ValidationHelper.RequireNotNull(NationalityCode, "NationalityCode");
			// Every field ending in Code is given a length limit of 2, while the matching country
			// name fields get 255.
			yield return ValidationHelper.RequireMaxLength(NationalityCode, 2, "NationalityCode");
			yield return ValidationHelper.RequireNotNull(CountryResidence, "CountryResidence");
			yield return ValidationHelper.RequireMaxLength(CountryResidence, 255, "CountryResidence");
			yield return ValidationHelper.RequireNotNull(CountryResidenceCode, "CountryResidenceCode");
			yield return ValidationHelper.RequireMaxLength(CountryResidenceCode, 2, "CountryResidenceCode");
			yield return ValidationHelper.RequireNotNull(IdType, "IdType");
			yield return ValidationHelper.RequireMaxLength(IdType, 100, "IdType");
			yield return ValidationHelper.RequireNotNull(IdNum, "IdNum");
			yield return ValidationHelper.RequireMaxLength(IdNum, 30, "IdNum");
			// For IdNum the pattern allows letters, digits, '#', whitespace and '-', after the
			// not-null check and the 30-character limit.
			yield return ValidationHelper.RequirePattern(IdNum, "[a-zA-Z0-9#\\s\\-]+", "IdNum");
			yield return ValidationHelper.RequireMaxLength(IdCountry, 255, "IdCountry");
			yield return ValidationHelper.RequireMaxLength(IdCountryCode, 2, "IdCountryCode");
			// IdExpirationDt, like DebarkDate further down, gets the range checks but no not-null
			// check, which fits its ShouldSerialize method leaving it out of the XML when it is
			// null.
			yield return ValidationHelper.RequireMaxInclusive(IdExpirationDt, DateTime.Parse("9999-12-31"), "IdExpirationDt");
			yield return ValidationHelper.RequireMinInclusive(IdExpirationDt, DateTime.Parse("1755-01-01"), "IdExpirationDt");
			yield return ValidationHelper.RequireNotNull(EmbarkCountry, "EmbarkCountry");
			yield return ValidationHelper.RequireMaxLength(EmbarkCountry, 255, "EmbarkCountry");
			yield return ValidationHelper.RequireNotNull(EmbarkCountryCode, "EmbarkCountryCode");
			yield return ValidationHelper.RequireMaxLength(EmbarkCountryCode, 2, "EmbarkCountryCode");
			yield return ValidationHelper.RequireMaxLength(EmbarkState, 50, "EmbarkState");
			yield return ValidationHelper.RequireMaxLength(EmbarkPortName, 150, "EmbarkPortName");
			yield return ValidationHelper.RequireMaxLength(EmbarkPortCode, 5, "EmbarkPortCode");
			yield return ValidationHelper.RequireMaxLength(EmbarkPlace, 150, "EmbarkPlace");
			// Of the embark and debark groups only the embark country, its code and EmbarkDate get
			// not-null checks, and every debark field gets only length or range checks.
			yield return ValidationHelper.RequireNotNull(EmbarkDate, "EmbarkDate");
			yield return ValidationHelper.RequireMaxInclusive(EmbarkDate, DateTime.Parse("9999-12-31"), "EmbarkDate");
			yield return ValidationHelper.RequireMinInclusive(EmbarkDate, DateTime.Parse("1755-01-01"), "EmbarkDate");
			yield return ValidationHelper.RequireMaxLength(DebarkCountry, 255, "DebarkCountry");
			yield return ValidationHelper.RequireMaxLength(DebarkCountryCode, 2, "DebarkCountryCode");
			yield return ValidationHelper.RequireMaxLength(DebarkState, 50, "DebarkState");
			yield return ValidationHelper.RequireMaxLength(DebarkPortName, 150, "DebarkPortName");
			yield return ValidationHelper.RequireMaxLength(DebarkPortCode, 5, "DebarkPortCode");
			yield return ValidationHelper.RequireMaxLength(DebarkPlace, 150, "DebarkPlace");
			yield return ValidationHelper.RequireMaxInclusive(DebarkDate, DateTime.Parse("9999-12-31"), "DebarkDate");
			yield return ValidationHelper.RequireMinInclusive(DebarkDate, DateTime.Parse("1755-01-01"), "DebarkDate");
			yield return ValidationHelper.RequireMaxLength(CabinNumber, 10, "CabinNumber");
			yield return ValidationHelper.RequireMaxLength(PrimaryContactPhone, 15, "PrimaryContactPhone");
			yield return ValidationHelper.RequirePattern(PrimaryContactPhone, "[a-zA-Z0-9.+()\\s\\-\\\\\\/]+", "PrimaryContactPhone");
			yield return ValidationHelper.RequireMaxLength(SecondaryContactPhone, 15, "SecondaryContactPhone");
			yield return ValidationHelper.RequirePattern(SecondaryContactPhone, "[a-zA-Z0-9.+()\\s\\-\\\\\\/]+", "SecondaryContactPhone");
			yield return ValidationHelper.RequireMaxLength(UsAddressStreet, 35, "UsAddressStreet");
			// The street, city and visa-status patterns end in '*', which matches an empty string,
			// while the name, phone, ZIP and visa-number patterns end in '+' and need at least one
			// character.
			yield return ValidationHelper.RequirePattern(UsAddressStreet, "[a-zA-Z0-9.,#()\\s\\'\\-\\\\\\/]*", "UsAddressStreet");
			yield return ValidationHelper.RequireMaxLength(UsAddressCity, 35, "UsAddressCity");
			yield return ValidationHelper.RequirePattern(UsAddressCity, "[a-zA-Z0-9.,\\s\\'\\-]*", "UsAddressCity");
			yield return ValidationHelper.RequireMaxLength(UsAddressState, 50, "UsAddressState");
			yield return ValidationHelper.RequireMaxLength(UsAddressZip, 9, "UsAddressZip");
			// The ZIP pattern allows only the digits 0 to 9, with the length limit of 9 checked
			// just before it.
			yield return ValidationHelper.RequirePattern(UsAddressZip, "[0-9]+", "UsAddressZip");
			yield return ValidationHelper.RequireMaxLength(VisaStatus, 10, "VisaStatus");
			yield return ValidationHelper.RequirePattern(VisaStatus, "[a-zA-Z0-9\\-]*", "VisaStatus");
			yield return ValidationHelper.RequireMaxLength(VisaFoilNumber, 30, "VisaFoilNumber");
			yield return ValidationHelper.RequirePattern(VisaFoilNumber, "[a-zA-Z0-9]+", "VisaFoilNumber");
			yield return ValidationHelper.RequireMaxLength(VisaControlNumber, 30, "VisaControlNumber");
			yield return ValidationHelper.RequirePattern(VisaControlNumber, "[a-zA-Z0-9]+", "VisaControlNumber");
		}

		/// <summary>
		/// The setters raise this event with the property's name through OnPropertyChanged.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			// Copying the delegate to a local first means a handler removed between the null test
			// and the call cannot cause a null reference.
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}

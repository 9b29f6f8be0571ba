/*
 * Holds one person's record: names, birth date, sex, nationality and residence, a primary and a
 * secondary identity document, a US address, embarkation and debarkation details, a cabin and
 * phone numbers. Every property uses the same setter pattern: compare with the backing field
 * declared near the end of the class, store the value, then raise PropertyChanged through
 * OnPropertyChanged. XmlElement attributes fix element names and an order from 0 to 41, and three
 * ShouldSerialize methods drop unset optional dates from the output. Validate is a lazy iterator
 * that yields one helper result per rule, covering presence of required values, length caps,
 * character patterns and date bounds.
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
    /// Implements INotifyPropertyChanged so listeners can follow edits property by property, with
    /// one notification per effective change.
    /// </summary>
    public class Noncrew : INotifyPropertyChanged
    {
        /// <summary>
        /// Order values run 0 to 41 in declaration order. A new serialized property needs an Order
        /// of its own, because the serializer rejects a type where some members carry Order and
        /// others do not.
        /// </summary>
        [XmlElement(ElementName = "LAST_NAME", Order = 0)]
        public string LastName
        {
            // Getters return the backing field as stored, with no trimming or defaulting, so an
            // unset name reads as null.
            get { return _lastName; }
            set
            {
                // String == compares contents, so setting the same text again is a no-op and
                // raises no event, while a change from null to "" still counts as a change.
                if (value == _lastName)
                {
                    return;
                }

                // The field is written before the event is raised, so handlers that read LastName
                // during the notification see the new value.
                _lastName = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "FIRST_NAME", Order = 1)]
        public string FirstName
        {
            get { return _firstName; }
            set
            {
                if (value == _firstName)
                {
                    return;
                }

                _firstName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A null string here, as in every string property, makes the serializer omit the element,
        /// because IsNullable is left at its default of false.
        /// </summary>
        [XmlElement(ElementName = "MIDDLE_NAME", Order = 2)]
        public string MiddleName
        {
            get { return _middleName; }
            set
            {
                if (value == _middleName)
                {
                    return;
                }

                _middleName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// DataType date makes the serializer write only the calendar date part, in yyyy-MM-dd
        /// form, and drop the time of day.
        /// </summary>
        [XmlElement(ElementName = "BIRTH_DT", DataType = "date", Order = 3)]
        public DateTime? BirthDt
        {
            get { return _birthDt; }
            set
            {
                // The lifted == on DateTime? treats two nulls as equal and otherwise compares the
                // values, so only a real change of date, or of presence, raises the event.
                if (value == _birthDt)
                {
                    return;
                }

                _birthDt = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "SEX", Order = 4)]
        public string Sex
        {
            get { return _sex; }
            set
            {
                if (value == _sex)
                {
                    return;
                }

                _sex = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "NATIONALITY", Order = 5)]
        public string Nationality
        {
            get { return _nationality; }
            set
            {
                if (value == _nationality)
                {
                    return;
                }

                _nationality = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Validate caps each country code field at two characters and each matching country name
        /// field at 255.
        /// </summary>
        [XmlElement(ElementName = "NATIONALITY_CODE", Order = 6)]
        public string NationalityCode
        {
            get { return _nationalityCode; }
            set
            {
                if (value == _nationalityCode)
                {
                    return;
                }

                _nationalityCode = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "COUNTRY_RESIDENCE", Order = 7)]
        public string CountryResidence
        {
            get { return _countryResidence; }
            set
            {
                if (value == _countryResidence)
                {
                    return;
                }

                _countryResidence = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "COUNTRY_RESIDENCE_CODE", Order = 8)]
        public string CountryResidenceCode
        {
            get { return _countryResidenceCode; }
            set
            {
                if (value == _countryResidenceCode)
                {
                    return;
                }

                _countryResidenceCode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// IdType, IdNum, IdCountry, IdCountryCode and IdExpirationDt describe one document.
        /// Validate requires none of them, so a record without document data is checked only for
        /// lengths, patterns and date bounds.
        /// </summary>
        [XmlElement(ElementName = "ID_TYPE", Order = 9)]
        public string IdType
        {
            get { return _idType; }
            set
            {
                if (value == _idType)
                {
                    return;
                }

                _idType = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "ID_NUM", Order = 10)]
        public string IdNum
        {
            get { return _idNum; }
            set
            {
                if (value == _idNum)
                {
                    return;
                }

                _idNum = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "ID_COUNTRY", Order = 11)]
        public string IdCountry
        {
            get { return _idCountry; }
            set
            {
                if (value == _idCountry)
                {
                    return;
                }

                _idCountry = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "ID_COUNTRY_CODE", Order = 12)]
        public string IdCountryCode
        {
            get { return _idCountryCode; }
            set
            {
                if (value == _idCountryCode)
                {
                    return;
                }

                _idCountryCode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This is an optional date, and ShouldSerializeIdExpirationDt below decides whether the
        /// element is written at all.
        /// </summary>
        [XmlElement(ElementName = "ID_EXPIRATION_DT", DataType = "date", Order = 13)]
        public DateTime? IdExpirationDt
        {
            get { return _idExpirationDt; }
            set
            {
                if (value == _idExpirationDt)
                {
                    return;
                }

                _idExpirationDt = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// XmlSerializer calls ShouldSerialize plus the property name before writing that property.
        /// Returning HasValue leaves ID_EXPIRATION_DT out of the output when no date is set.
        /// </summary>
        public bool ShouldSerializeIdExpirationDt()
        {
            // HasValue is false only for null, so any set date is written, whatever its value.
            return IdExpirationDt.HasValue;
        }

        [XmlElement(ElementName = "PASSENGER_RECORD_LOCATOR", Order = 14)]
        public string PassengerRecordLocator
        {
            get { return _passengerRecordLocator; }
            set
            {
                if (value == _passengerRecordLocator)
                {
                    return;
                }

                _passengerRecordLocator = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "US_ADDRESS_STREET", Order = 15)]
        public string UsAddressStreet
        {
            get { return _usAddressStreet; }
            set
            {
                if (value == _usAddressStreet)
                {
                    return;
                }

                _usAddressStreet = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "US_ADDRESS_CITY", Order = 16)]
        public string UsAddressCity
        {
            get { return _usAddressCity; }
            set
            {
                if (value == _usAddressCity)
                {
                    return;
                }

                _usAddressCity = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "US_ADDRESS_STATE", Order = 17)]
        public string UsAddressState
        {
            get { return _usAddressState; }
            set
            {
                if (value == _usAddressState)
                {
                    return;
                }

                _usAddressState = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Validate runs no check on this property, so any length or content is accepted here.
        /// </summary>
        [XmlElement(ElementName = "US_ADDRESS_STATE_ABBR", Order = 18)]
        public string UsAddressStateAbbr
        {
            get { return _usAddressStateAbbr; }
            set
            {
                if (value == _usAddressStateAbbr)
                {
                    return;
                }

                _usAddressStateAbbr = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Validate caps the ZIP at nine characters, and its pattern class takes digits only, so
        /// both a five-digit and a nine-digit value fit the cap.
        /// </summary>
        [XmlElement(ElementName = "US_ADDRESS_ZIP", Order = 19)]
        public string UsAddressZip
        {
            get { return _usAddressZip; }
            set
            {
                if (value == _usAddressZip)
                {
                    return;
                }

                _usAddressZip = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Embark fields take Order 20 to 26 and Debark fields take 27 to 33, each group in the
        /// sequence country, country code, state, port name, port code, place, date.
        /// </summary>
        [XmlElement(ElementName = "EMBARK_COUNTRY", Order = 20)]
        public string EmbarkCountry
        {
            get { return _embarkCountry; }
            set
            {
                if (value == _embarkCountry)
                {
                    return;
                }

                _embarkCountry = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "EMBARK_COUNTRY_CODE", Order = 21)]
        public string EmbarkCountryCode
        {
            get { return _embarkCountryCode; }
            set
            {
                if (value == _embarkCountryCode)
                {
                    return;
                }

                _embarkCountryCode = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "EMBARK_STATE", Order = 22)]
        public string EmbarkState
        {
            get { return _embarkState; }
            set
            {
                if (value == _embarkState)
                {
                    return;
                }

                _embarkState = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "EMBARK_PORT_NAME", Order = 23)]
        public string EmbarkPortName
        {
            get { return _embarkPortName; }
            set
            {
                if (value == _embarkPortName)
                {
                    return;
                }

                _embarkPortName = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "EMBARK_PORT_CODE", Order = 24)]
        public string EmbarkPortCode
        {
            get { return _embarkPortCode; }
            set
            {
                if (value == _embarkPortCode)
                {
                    return;
                }

                _embarkPortCode = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "EMBARK_PLACE", Order = 25)]
        public string EmbarkPlace
        {
            get { return _embarkPlace; }
            set
            {
                if (value == _embarkPlace)
                {
                    return;
                }

                _embarkPlace = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "EMBARK_DATE", DataType = "date", Order = 26)]
        public DateTime? EmbarkDate
        {
            get { return _embarkDate; }
            set
            {
                if (value == _embarkDate)
                {
                    return;
                }

                _embarkDate = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "DEBARK_COUNTRY", Order = 27)]
        public string DebarkCountry
        {
            get { return _debarkCountry; }
            set
            {
                if (value == _debarkCountry)
                {
                    return;
                }

                _debarkCountry = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "DEBARK_COUNTRY_CODE", Order = 28)]
        public string DebarkCountryCode
        {
            get { return _debarkCountryCode; }
            set
            {
                if (value == _debarkCountryCode)
                {
                    return;
                }

                _debarkCountryCode = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "DEBARK_STATE", Order = 29)]
        public string DebarkState
        {
            get { return _debarkState; }
            set
            {
                if (value == _debarkState)
                {
                    return;
                }

                _debarkState = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "DEBARK_PORT_NAME", Order = 30)]
        public string DebarkPortName
        {
            get { return _debarkPortName; }
            set
            {
                if (value == _debarkPortName)
                {
                    return;
                }

                _debarkPortName = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "DEBARK_PORT_CODE", Order = 31)]
        public string DebarkPortCode
        {
            get { return _debarkPortCode; }
            set
            {
                if (value == _debarkPortCode)
                {
                    return;
                }

                _debarkPortCode = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "DEBARK_PLACE", Order = 32)]
        public string DebarkPlace
        {
            get { return _debarkPlace; }
            set
            {
                if (value == _debarkPlace)
                {
                    return;
                }

                _debarkPlace = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "DEBARK_DATE", DataType = "date", Order = 33)]
        public DateTime? DebarkDate
        {
            get { return _debarkDate; }
            set
            {
                if (value == _debarkDate)
                {
                    return;
                }

                _debarkDate = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The same rule applies to DEBARK_DATE, which Validate treats as optional by making no
        /// presence check on it.
        /// </summary>
        public bool ShouldSerializeDebarkDate()
        {
            return DebarkDate.HasValue;
        }

        /// <summary>
        /// Validate caps the cabin number at ten characters and applies no pattern.
        /// </summary>
        [XmlElement(ElementName = "CABIN_NUMBER", Order = 34)]
        public string CabinNumber
        {
            get { return _cabinNumber; }
            set
            {
                if (value == _cabinNumber)
                {
                    return;
                }

                _cabinNumber = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "PRIMARY_CONTACT_PHONE", Order = 35)]
        public string PrimaryContactPhone
        {
            get { return _primaryContactPhone; }
            set
            {
                if (value == _primaryContactPhone)
                {
                    return;
                }

                _primaryContactPhone = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "SECONDARY_CONTACT_PHONE", Order = 36)]
        public string SecondaryContactPhone
        {
            get { return _secondaryContactPhone; }
            set
            {
                if (value == _secondaryContactPhone)
                {
                    return;
                }

                _secondaryContactPhone = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The SECONDARY_ID group mirrors the ID group with the same caps: 100 for type, 30 for
        /// number, 255 for country and 2 for code.
        /// </summary>
        [XmlElement(ElementName = "SECONDARY_ID_TYPE", Order = 37)]
        public string SecondaryIdType
        {
            get { return _secondaryIdType; }
            set
            {
                if (value == _secondaryIdType)
                {
                    return;
                }

                _secondaryIdType = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "SECONDARY_ID_NUM", Order = 38)]
        public string SecondaryIdNum
        {
            get { return _secondaryIdNum; }
            set
            {
                if (value == _secondaryIdNum)
                {
                    return;
                }

                _secondaryIdNum = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "SECONDARY_ID_COUNTRY", Order = 39)]
        public string SecondaryIdCountry
        {
            get { return _secondaryIdCountry; }
            set
            {
                if (value == _secondaryIdCountry)
                {
                    return;
                }

                _secondaryIdCountry = value;
                OnPropertyChanged();
            }
        }

        [XmlElement(ElementName = "SECONDARY_ID_COUNTRY_CODE", Order = 40)]
        public string SecondaryIdCountryCode
        {
            get { return _secondaryIdCountryCode; }
            set
            {
                if (value == _secondaryIdCountryCode)
                {
                    return;
                }

                _secondaryIdCountryCode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Order 41 is the last element written for this class.
        /// </summary>
        [XmlElement(ElementName = "SECONDARY_ID_EXPIRATION_DT", DataType = "date", Order = 41)]
        public DateTime? SecondaryIdExpirationDt
        {
            get { return _secondaryIdExpirationDt; }
            set
            {
                if (value == _secondaryIdExpirationDt)
                {
                    return;
                }

                _secondaryIdExpirationDt = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The same rule applies to SECONDARY_ID_EXPIRATION_DT. BirthDt and EmbarkDate have no such
        /// method, and Validate requires both of them.
        /// </summary>
        public bool ShouldSerializeSecondaryIdExpirationDt()
        {
            return SecondaryIdExpirationDt.HasValue;
        }

        /// <summary>
        /// Each yield return hands back the helper's result for one rule, in property order and
        /// regardless of the values, so callers get a sequence of fixed length. Because this is an
        /// iterator, nothing is checked until it is enumerated, and each enumeration reads the
        /// properties afresh.
        /// </summary>
        public IEnumerable<string> Validate()
        {
            // LastName is required, and it is checked for presence first, then for at most 50
            // characters, then against the name pattern. FirstName below repeats the same three
            // checks.
            yield return ValidationHelper.RequireNotNull(LastName, nameof(LastName));

            yield return ValidationHelper.RequireMaxLength(LastName, 50, nameof(LastName));

            // Each backslash is doubled in the C# string, so the class the regex sees contains
            // letters, digits, period, comma, backtick, whitespace, apostrophe and hyphen.
            yield return ValidationHelper.RequirePattern(LastName, "[a-zA-Z0-9.,`\\s\\'\\-]+",
                nameof(LastName));

            yield return ValidationHelper.RequireNotNull(FirstName, nameof(FirstName));

            yield return ValidationHelper.RequireMaxLength(FirstName, 50, nameof(FirstName));

            yield return ValidationHelper.RequirePattern(FirstName, "[a-zA-Z0-9.,`\\s\\'\\-]+",
                nameof(FirstName));

            // MiddleName gets the same length and pattern checks as the other names but no
            // presence check.
            yield return ValidationHelper.RequireMaxLength(MiddleName, 50, nameof(MiddleName));

            yield return ValidationHelper.RequirePattern(MiddleName, "[a-zA-Z0-9.,`\\s\\'\\-]+",
                nameof(MiddleName));

            // BirthDt must be present and must lie between the two parsed bounds, inclusive.
            yield return ValidationHelper.RequireNotNull(BirthDt, nameof(BirthDt));

            // The bounds are parsed from text each time the iterator reaches these lines. A parse
            // failure would surface partway through enumeration, after earlier results were
            // already yielded.
            yield return ValidationHelper.RequireMaxInclusive(BirthDt, DateTime.Parse("9999-12-31"),
                nameof(BirthDt));

            yield return ValidationHelper.RequireMinInclusive(BirthDt, DateTime.Parse("1755-01-01"),
                nameof(BirthDt));

            yield return ValidationHelper.RequireNotNull(Sex, nameof(Sex));

            // The pattern is a grouped alternation of the two words Male and Female.
            yield return ValidationHelper.RequirePattern(Sex, "(Male|Female)", nameof(Sex));

            yield return ValidationHelper.RequireNotNull(Nationality, nameof(Nationality));

            yield return ValidationHelper.RequireMaxLength(Nationality, 255, nameof(Nationality));

            yield return ValidationHelper.RequireNotNull(NationalityCode, nameof(NationalityCode));

            yield return ValidationHelper.RequireMaxLength(NationalityCode, 2, nameof(NationalityCode));

            yield return ValidationHelper.RequireNotNull(CountryResidence, nameof(CountryResidence));

            yield return ValidationHelper.RequireMaxLength(CountryResidence, 255,
                nameof(CountryResidence));

            yield return ValidationHelper.RequireNotNull(CountryResidenceCode, 
                nameof(CountryResidenceCode));

            yield return ValidationHelper.RequireMaxLength(CountryResidenceCode, 2,
                nameof(CountryResidenceCode));


            // ID_TYPE not required

            yield return ValidationHelper.RequireMaxLength(IdType, 100, nameof(IdType));


            yield return ValidationHelper.RequireMaxLength(IdNum, 30, nameof(IdNum));

            // The C# escapes \\\\ and \\/ become the regex escapes for backslash and slash, so the
            // class adds #, backslash and slash to letters, digits, period, comma, whitespace and
            // hyphen.
            yield return ValidationHelper.RequirePattern(IdNum, "[a-zA-Z0-9.,#\\s\\-\\\\\\/]+",
                nameof(IdNum));

            // ID_COUNTRY not required

            yield return ValidationHelper.RequireMaxLength(IdCountry, 255, nameof(IdCountry));

            // ID_COUNTRY_CODE not required

            yield return ValidationHelper.RequireMaxLength(IdCountryCode, 2, nameof(IdCountryCode));


            // The identity expiry date has the same bounds as BirthDt but no presence check, which
            // fits ShouldSerializeIdExpirationDt omitting it when unset.
            yield return ValidationHelper.RequireMaxInclusive(IdExpirationDt,
                DateTime.Parse("9999-12-31"), nameof(IdExpirationDt));

            yield return ValidationHelper.RequireMinInclusive(IdExpirationDt,
                DateTime.Parse("1755-01-01"), nameof(IdExpirationDt));

            // PASSENGER_RECORD_LOCATOR not required

            yield return ValidationHelper.RequireMaxLength(PassengerRecordLocator, 35,
                                                           nameof(PassengerRecordLocator));

            // The * quantifier here, and for the street and city below, lets the pattern match an
            // empty string, while the + patterns need at least one allowed character. This class
            // adds # and round brackets.
            yield return ValidationHelper.RequirePattern(PassengerRecordLocator, 
                                                         "[a-zA-Z0-9.,#()\\s\\-\\\\\\/]*",
                                                         nameof(PassengerRecordLocator));

            // US_ADDRESS_STREET not required

            yield return ValidationHelper.RequireMaxLength(UsAddressStreet, 35,
                                                           nameof(UsAddressStreet));

            // The street class is the record locator's class plus the apostrophe.
            yield return ValidationHelper.RequirePattern(UsAddressStreet, 
                                                         "[a-zA-Z0-9.,#()\\s\\'\\-\\\\\\/]*",
                                                         nameof(UsAddressStreet));

            // US_ADDRESS_CITY not required

            yield return ValidationHelper.RequireMaxLength(UsAddressCity, 35, nameof(UsAddressCity));

            // The city class drops #, brackets and slashes, and keeps letters, digits, period,
            // comma, whitespace, apostrophe and hyphen.
            yield return ValidationHelper.RequirePattern(UsAddressCity, "[a-zA-Z0-9.,\\s\\'\\-]*",
                                                         nameof(UsAddressCity));


            // US_ADDRESS_STATE not required

            yield return ValidationHelper.RequireMaxLength(UsAddressState, 50, 
                                                           nameof(UsAddressState));


            // US_ADDRESS_STATE_ABBR not required

            // US_ADDRESS_ZIP not required

            yield return ValidationHelper.RequireMaxLength(UsAddressZip, 9, nameof(UsAddressZip));

            yield return ValidationHelper.RequirePattern(UsAddressZip, "[0-9]+",
                                                         nameof(UsAddressZip));

            // The embarkation side requires country, country code and date, while state, port
            // name, port code and place only get length caps.
            yield return ValidationHelper.RequireNotNull(EmbarkCountry, nameof(EmbarkCountry));

            yield return ValidationHelper.RequireMaxLength(EmbarkCountry, 255, 
                                                           nameof(EmbarkCountry));

            yield return ValidationHelper.RequireNotNull(EmbarkCountryCode, nameof(EmbarkCountryCode));

            yield return ValidationHelper.RequireMaxLength(EmbarkCountryCode, 2, 
                                                           nameof(EmbarkCountryCode));

            // EMBARK_STATE not required

            yield return ValidationHelper.RequireMaxLength(EmbarkState, 50, nameof(EmbarkState));


            // Port names are capped at 150 characters, and port codes at 5 on the line below; the
            // debarkation side uses the same caps.
            yield return ValidationHelper.RequireMaxLength(EmbarkPortName, 150, nameof(EmbarkPortName));


            yield return ValidationHelper.RequireMaxLength(EmbarkPortCode, 5, nameof(EmbarkPortCode));

            // EMBARK_PLACE not required

            yield return ValidationHelper.RequireMaxLength(EmbarkPlace, 150, nameof(EmbarkPlace));


            // EmbarkDate is required and is bounded the same way as BirthDt.
            yield return ValidationHelper.RequireNotNull(EmbarkDate, nameof(EmbarkDate));

            yield return ValidationHelper.RequireMaxInclusive(EmbarkDate, 
                                                              DateTime.Parse("9999-12-31"),
                                                              nameof(EmbarkDate));

            yield return ValidationHelper.RequireMinInclusive(EmbarkDate, 
                                                              DateTime.Parse("1755-01-01"),
                                                              nameof(EmbarkDate));

            // DEBARK_COUNTRY not required

            yield return ValidationHelper.RequireMaxLength(DebarkCountry, 255, nameof(DebarkCountry));

            // DEBARK_COUNTRY_CODE not required

            yield return ValidationHelper.RequireMaxLength(DebarkCountryCode, 2, 
                                                           nameof(DebarkCountryCode));

            // DEBARK_STATE not required

            yield return ValidationHelper.RequireMaxLength(DebarkState, 50, nameof(DebarkState));

            // DEBARK_PORT_NAME not required

            yield return ValidationHelper.RequireMaxLength(DebarkPortName, 150, nameof(DebarkPortName));

            // DEBARK_PORT_CODE not required

            yield return ValidationHelper.RequireMaxLength(DebarkPortCode, 5, nameof(DebarkPortCode));

            // DEBARK_PLACE not required

            yield return ValidationHelper.RequireMaxLength(DebarkPlace, 150, nameof(DebarkPlace));


            // DEBARK_DATE not required

            yield return ValidationHelper.RequireMaxInclusive(DebarkDate, DateTime.Parse("9999-01-01"),
                                                              nameof(DebarkDate));

            // Every debarkation value is optional: the strings get only length caps, and the date
            // gets only range checks without a presence check.
            yield return ValidationHelper.RequireMinInclusive(DebarkDate, DateTime.Parse("1755-01-01"),
                                                              nameof(DebarkDate));

            // CABIN_NUMBER not required

            yield return ValidationHelper.RequireMaxLength(CabinNumber, 10, nameof(CabinNumber));

            // Both phone numbers are optional and capped at 15 characters, so a 16-character entry
            // is one over. Their class takes letters, digits, period, plus, round brackets,
            // whitespace, hyphen, backslash and slash.
            yield return ValidationHelper.RequireMaxLength(PrimaryContactPhone, 15,
                                                           nameof(PrimaryContactPhone));

            yield return ValidationHelper.RequirePattern(PrimaryContactPhone, 
                                                         "[a-zA-Z0-9.+()\\s\\-\\\\\\/]+",
                                                         nameof(PrimaryContactPhone));

            yield return ValidationHelper.RequireMaxLength(SecondaryContactPhone, 15,
                                                           nameof(SecondaryContactPhone));

            yield return ValidationHelper.RequirePattern(SecondaryContactPhone, 
                                                         "[a-zA-Z0-9.+()\\s\\-\\\\\\/]+",
                                                         nameof(SecondaryContactPhone));


            // SECONDARY_ID_TYPE not required

            yield return ValidationHelper.RequireMaxLength(SecondaryIdType, 100,
                                                           nameof(SecondaryIdType));

            // SECONDARY_ID_NUM not required

            yield return ValidationHelper.RequireMaxLength(SecondaryIdNum, 30, nameof(SecondaryIdNum));

            // The secondary document number reuses IdNum's 30-character cap and its character
            // class.
            yield return ValidationHelper.RequirePattern(SecondaryIdNum, "[a-zA-Z0-9.,#\\s\\-\\\\\\/]+",
                                                         nameof(SecondaryIdNum));

            // SECONDARY_ID_COUNTRY not required

            yield return ValidationHelper.RequireMaxLength(SecondaryIdCountry, 255,
                                                           nameof(SecondaryIdCountry));

            // SECONDARY_ID_COUNTRY_CODE not required

            yield return ValidationHelper.RequireMaxLength(SecondaryIdCountryCode, 2,
                                                           nameof(SecondaryIdCountryCode));

            // SECONDARY_ID_EXPIRATION_DT not required

            yield return ValidationHelper.RequireMaxInclusive(SecondaryIdExpirationDt,
                                                              DateTime.Parse("9999-12-31"),
                                                              nameof(SecondaryIdExpirationDt));

            // The secondary expiry date gets the same bounds as the primary one and, like it, no
            // presence check.
            yield return ValidationHelper.RequireMinInclusive(SecondaryIdExpirationDt,
                                                              DateTime.Parse("1755-01-01"),
                                                              nameof(SecondaryIdExpirationDt));
        }

        /// <summary>
        /// Raised once per effective property change, carrying the property's own name as supplied
        /// by CallerMemberName.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These are the backing fields for the properties above, in the same order. They are
        /// private and written only by the setters, so every stored change raises PropertyChanged.
        /// </summary>
        private string _lastName;

        private string _firstName;

        private string _middleName;

        /// <summary>
        /// The DateTime? fields start as null, so a new instance writes none of the three dates
        /// that have ShouldSerialize methods.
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

        private string _passengerRecordLocator;

        private string _usAddressStreet;

        private string _usAddressCity;

        private string _usAddressState;

        private string _usAddressStateAbbr;

        private string _usAddressZip;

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

        private string _secondaryIdType;

        private string _secondaryIdNum;

        private string _secondaryIdCountry;

        private string _secondaryIdCountryCode;

        private DateTime? _secondaryIdExpirationDt;

        /// <summary>
        /// The method is virtual so a derived class can add work around each notification, and
        /// CallerMemberName supplies the name when a setter calls it with no argument.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate to a local means that a handler removed on another thread
            // between the read and the call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

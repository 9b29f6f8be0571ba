/*
 * Runs cross-field checks over a Notice and streams messages through a lazy iterator, so no check
 * runs until the caller enumerates, and each new enumeration repeats every check. The checks read
 * the notice type, vessel, arrival and departure ports, Cdc entries, previous foreign ports, crew
 * and non-crew in a fixed order, building messages through ValidationHelper. Name and code pairs
 * are matched against the shared XmlLists.Instance lookup lists, and the allowed value sets and
 * blocked names come from Lists. The notice type tested by the first switch also steers the later
 * arrival and departure sections.
 */
using GaldaTro.Orilla.Enoad.Domain;
using GaldaTro.Orilla.Enoad.Xml;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldaTro.Orilla.Enoad
{
    /// <summary>
    /// Holds no state: each rule reads only the notice passed in and the shared lookup lists, so
    /// Validate can be called for many notices in turn without resetting anything between calls.
    /// </summary>
    public static class CustomValidations
    {
        /// <summary>
        /// Messages come out in the order the checks appear below. Because this is an iterator, the
        /// ArgumentException for an unknown NoticeType is raised on the first MoveNext, not when
        /// Validate is called.
        /// </summary>
        public static IEnumerable<string> Validate(Notice notice)
        {
            // A null NoticeType skips the voyage-type check. Any value other than the two handled
            // ones aborts enumeration before any message is produced, because this switch is the
            // first step.
            if (notice.NoticeDetails.NoticeType != null)
            {
                switch (notice.NoticeDetails.NoticeType)
                {
                    case "Arrival":
                        // The helper's result is yielded whatever it is, so this check always adds
                        // one element to the sequence. Arrivals accept three voyage types from
                        // Lists; departures accept only one.
                        yield return ValidationHelper.RequireValueFromSet(notice.Voyage.VoyageType, Lists.SetArrivalVoyageTypes, "VoyageType");
                        break;
                    case "Departure":
                        // Matching is against Lists.SetDepartureVoyageTypes, so the only departure
                        // voyage type accepted is 'US to Foreign'.
                        yield return ValidationHelper.RequireValueFromSet(notice.Voyage.VoyageType, Lists.SetDepartureVoyageTypes, "VoyageType");
                        break;
                    default:
                        throw new ArgumentException("Unknown notice type");
                }
            }
            // IdType is compared with exact, case-sensitive strings, so an IdType of 'imo number'
            // gets neither length rule. Any other type with an IdNum gets no check at all.
            if (notice.Vessel.IdNum != null)
            {
                // The number must be exactly seven characters, each passing char.IsDigit.
                // '1234567' passes, '123456' fails on length, and '12345A7' fails on the letter.
                if (notice.Vessel.IdType == "IMO Number")
                {
                    // Regla 2.4.4.3.C.2
                    
                    if (notice.Vessel.IdNum.Length != 7 || notice.Vessel.IdNum.Any(c => !char.IsDigit(c)))
                    {
                        yield return ValidationHelper.Error("If the value of IdType is 'IMO Number', then IdNumber should be exactly 7 digits.");
                    }
                    // Any value longer than 30 characters is already not 7 characters long, so
                    // such an IdNum yields both this message and the previous one.
                    if (notice.Vessel.IdNum.Length > 30)
                    {
                        yield return ValidationHelper.Error("If the value of IdType is 'IMO Number', then IdNumber should have at most 30 characters.");
                    }
                }
                else if (notice.Vessel.IdType == "Official Number")
                {
                    // Regla 2.4.3.3.A.1
                    if (notice.Vessel.IdNum.Length < 6)
                    {
                        // Only a minimum length applies here. 'AB123' (5 characters) fails and
                        // 'AB1234' passes; there is no upper bound and no character rule.
                        yield return ValidationHelper.Error("If the value of IdType is 'Official Number', then IdNumber should have at least 6 characters.");
                    }
                }
            }
            // Regla 2.4.4.1.A.3 y 2.4.4.1.E.3
            if (notice.Vessel.FlagCode != null && notice.Vessel.Flag != null &&
                !XmlLists.Instance.CountryList.Countries.Any(c => (c.CountryName == notice.Vessel.Flag)
                                                                  && (c.IsoCode == notice.Vessel.FlagCode)))
            {
                // Skipped when either Flag or FlagCode is null. Otherwise some country entry must
                // match both the name and the ISO code with exact, case-sensitive equality, so a
                // right code paired with a differently capitalised name still fails.
                yield return ValidationHelper.Error("The value of FlagCode and Flag should correspond.");
            }
            // Regla 2.4.4.1.E.8
            if (notice.Vessel.Issc != null && notice.Vessel.Issc.IsscType == "Interim ISSC" && notice.Vessel.Issc.InterimIssc == null)
            {
                // Issc may be absent. Only an IsscType of exactly 'Interim ISSC' makes InterimIssc
                // mandatory.
                yield return ValidationHelper.Error("The field Interim Issc is required when field IsscType is 'Interim ISSC'.");
            }
            // Regla 2.4.4.3.E.2
            if (notice.Vessel.VesselResponsePlan == "Yes" && notice.Vessel.VrpType == null)
            {
                // Only the exact string 'Yes' makes VrpType mandatory; 'No', 'yes' or null leave
                // it optional.
                yield return ValidationHelper.Error("The field VrpType is required when field VesselResponsePlan is 'Yes'.");
            }
            // Regla 2.4.4.3.D.3
            if (notice.Vessel.VesselLoc.LocationDesc == null && notice.Vessel.VesselLoc.Coords == null)
            {
                // The location checks form one chain with three outcomes: neither field set, both
                // set, or only Coords set. When only LocationDesc is set, nothing further is
                // checked.
                yield return ValidationHelper.Error("Either LocationDesc or Coords of the vessel is required.");
            }
            else if (notice.Vessel.VesselLoc.LocationDesc != null && notice.Vessel.VesselLoc.Coords != null)
            {
                // Each of the first two cases yields exactly one message and skips the
                // coordinate-part checks below.
                yield return ValidationHelper.Error("Either LocationDesc or Coords of the vessel should be filled in, but not both.");
            }
            else if (notice.Vessel.VesselLoc.LocationDesc == null)
            {
                // Regla 2.4.4.3.A.5
                if (!notice.Vessel.VesselLoc.Coords.LatDeg.HasValue)
                {
                    // Reached only when Coords is set and LocationDesc is not. Each missing
                    // coordinate part gets its own message, so a Coords object with every part
                    // empty yields eight messages.
                    yield return ValidationHelper.Error("If the field LocationDesc is not filled in, then field LatDeg is required.");
                }
                if (!notice.Vessel.VesselLoc.Coords.LatMin.HasValue)
                {
                    yield return ValidationHelper.Error("If the field LocationDesc is not filled in, then field LatMin is required.");
                }
                if (!notice.Vessel.VesselLoc.Coords.LatSec.HasValue)
                {
                    yield return ValidationHelper.Error("If the field LocationDesc is not filled in, then field LatSec is required.");
                }
                // NS and EW are tested for null, while the degree, minute and second parts are
                // nullable values tested with HasValue. No range is enforced on any part.
                if (notice.Vessel.VesselLoc.Coords.NS == null)
                {
                    yield return ValidationHelper.Error("If the field LocationDesc is not filled in, then field NS is required.");
                }
                if (!notice.Vessel.VesselLoc.Coords.LongDeg.HasValue)
                {
                    yield return ValidationHelper.Error("If the field LocationDesc is not filled in, then field LongDeg is required.");
                }
                if (!notice.Vessel.VesselLoc.Coords.LongMin.HasValue)
                {
                    yield return ValidationHelper.Error("If the field LocationDesc is not filled in, then field LongMin is required.");
                }
                if (!notice.Vessel.VesselLoc.Coords.LongSec.HasValue)
                {
                    yield return ValidationHelper.Error("If the field LocationDesc is not filled in, then field LongSec is required.");
                }
                if (notice.Vessel.VesselLoc.Coords.EW == null)
                {
                    yield return ValidationHelper.Error("If the field LocationDesc is not filled in, then field EW is required.");
                }
            }
            // Regla 2.4.4.3.D.1
            if (notice.Vessel.Oce == "Not Operational" && notice.Vessel.OceDesc == null)
            {
                // Only the exact value 'Not Operational' makes OceDesc required; any other Oce
                // value leaves it optional.
                yield return ValidationHelper.Error("If field Oce has value 'Not Operational', the field OceDesc is required.");
            }
            // Regla 2.4.4.3.D.4
            if (notice.Vessel.LongshoremanWorkDeclaration == "Yes" && notice.Vessel.Ina258ExemptionCode == null)
            {
                // Only the exact value 'Yes' makes Ina258ExemptionCode required.
                yield return ValidationHelper.Error("If field LongshoremanWorkDeclaration has value 'Yes', the field Ina258ExemptionCode is required.");
            }
            // Regla 2.4.4.3.E.1
            if (notice.Vessel != null)
            {
                // Each certificate is checked only when present. RequireAllFields receives the
                // three values together with a label and their field names, and its result is
                // yielded unconditionally.
                if (notice.Vessel.CompCert != null)
                {
                    yield return ValidationHelper.RequireAllFields(notice.Vessel.CompCert.Agency, notice.Vessel.CompCert.IssuedDt, notice.Vessel.CompCert.ExpirationDt,
                        "Comp cert", "Agency", "IssuedDt", "ExpirationDt");
                }
                if (notice.Vessel.SftymgmtCert != null)
                {
                    yield return ValidationHelper.RequireAllFields(notice.Vessel.SftymgmtCert.Agency, notice.Vessel.SftymgmtCert.IssuedDt, notice.Vessel.SftymgmtCert.ExpirationDt,
                        "Sftymgmt cert", "Agency", "IssuedDt", "ExpirationDt");
                }
            }
            // Regla 2.4.4.3.D.5
            if (notice.NoticeDetails.NoticeType == "Arrival")
            {
                // A missing Arrive block yields one message and skips its six field checks. A
                // present block yields between zero and six messages, one per missing field.
                if (notice.ArriveDepart.Arrive == null)
                {
                    yield return ValidationHelper.Error("If the field NoticeType is 'Arrival', then field Arrive is required.");
                }
                else
                {
                    if (!notice.ArriveDepart.Arrive.ArriveDt.HasValue)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Arrival', then field ArriveDt is required.");
                    }
                    if (!notice.ArriveDepart.Arrive.ArriveTime.HasValue)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Arrival', then field ArriveTime is required.");
                    }
                    if (notice.ArriveDepart.Arrive.PortOrPlace == null)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Arrival', then field PortOrPlace is required.");
                    }
                    if (notice.ArriveDepart.Arrive.City == null)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Arrival', then field City is required.");
                    }
                    if (notice.ArriveDepart.Arrive.State == null)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Arrival', then field State is required.");
                    }
                    if (notice.ArriveDepart.Arrive.Facility == null)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Arrival', then field Facility is required.");
                    }
                }
            }
            // Regla 2.4.4.3.D.6
            yield return ValidationHelper.RequireNotNull(notice.ArriveDepart.Contact.Email, "Email");
            if (notice.NoticeDetails.NoticeType == "Departure")
            {
                // Mirrors the arrival block: a missing NextPort yields one message and skips the
                // field checks beneath it.
                if (notice.ArriveDepart.NextPort == null)
                {
                    yield return ValidationHelper.Error("If the field NoticeType is 'Departure', then field NextPort is required.");
                }
                else
                {
                    if (!notice.ArriveDepart.NextPort.ArriveDt.HasValue)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Departure', then field ArriveDt is required.");
                    }
                    if (!notice.ArriveDepart.NextPort.ArriveTime.HasValue)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Departure', then field ArriveTime is required.");
                    }
                    if (notice.ArriveDepart.NextPort.NextPortCountry == null)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Departure', then field NextPortCountry is required.");
                    }
                    if (notice.ArriveDepart.NextPort.NextPortCountryCode == null)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Departure', then field NextPortCountryCode is required.");
                    }
                    // US next ports need a state and all others need a port code. A null
                    // NextPortCountryCode is not 'US', so it triggers the NextPortCode rule, not
                    // the state rule.
                    if (notice.ArriveDepart.NextPort.NextPortCountryCode == "US" && notice.ArriveDepart.NextPort.NextPortState == null)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Departure' and NextPortCountryCode is 'US', then field NextPortState is required.");
                    }
                    if (notice.ArriveDepart.NextPort.NextPortName == null)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Departure', then field NextPortName is required.");
                    }
                    // For example, a NextPort with code 'CA' and no NextPortCode yields this
                    // message, while code 'US' with no NextPortCode yields nothing here.
                    if (notice.ArriveDepart.NextPort.NextPortCountryCode != "US" && notice.ArriveDepart.NextPort.NextPortCode == null)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Departure' and NextPortCountryCode is not 'US', then field NextPortCode is required.");
                    }
                }
            }
            // Regla 2.4.4.3.D.8
            if (notice.ArriveDepart.NextPort != null)
            {
                if (notice.ArriveDepart.NextPort.NextPortCountryCode == "US")
                {
                    yield return ValidationHelper.RequireNotNull(notice.ArriveDepart.NextPort.NextPortState, "NextPortState");
                }
                else if (notice.ArriveDepart.NextPort.NextPortState != null)
                {
                    // A null country code also counts as not US here, so any state set alongside
                    // it draws this message.
                    yield return ValidationHelper.Error("The field NextPortState should be left empty when the NextPortCountry is not US.");
                }
                // Regla 2.4.4.3.E.3
                if (notice.ArriveDepart.NextPort.NextPortCountryCode != null && notice.ArriveDepart.NextPort.NextPortCountry != null &&
                !XmlLists.Instance.CountryList.Countries.Any(c => (c.CountryName == notice.ArriveDepart.NextPort.NextPortCountry)
                                                                  && (c.IsoCode == notice.ArriveDepart.NextPort.NextPortCountryCode)))
                {
                    // Skipped when either half of the pair is null, so a missing code or name is
                    // reported only by the departure checks above.
                    yield return ValidationHelper.Error("The value of fields NextPortCountry and NextPortCountryCode should correspond.");
                }

                // Name and place are exclusive, so exactly one of NextPortName or NextPortPlace
                // must be set. Both set and both empty each produce one message.
                if (notice.ArriveDepart.NextPort.NextPortName != null)
                {
                    if (notice.ArriveDepart.NextPort.NextPortPlace != null)
                    {
                        yield return ValidationHelper.Error("The field NextPortPlace should be left empty when the NextPortName is filled in.");
                    }
                }
                else if (notice.ArriveDepart.NextPort.NextPortPlace == null)
                {
                    yield return ValidationHelper.Error("The field NextPortPlace should be filled in when no NextPortName is selected.");
                }
            }
            // Regla 2.4.4.3.D.10
            if (notice.NoticeDetails.NoticeType == "Arrival")
            {
                // Mirrors the departure checks for the previous port. Unlike NextPort, LastPort
                // also requires DepartureDt as well as ArriveDt.
                if (notice.ArriveDepart.LastPort == null)
                {
                    yield return ValidationHelper.Error("If the field NoticeType is 'Arrival', then field LastPort is required.");
                }
                else
                {
                    if (!notice.ArriveDepart.LastPort.ArriveDt.HasValue)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Arrival', then field ArriveDt is required.");
                    }
                    if (!notice.ArriveDepart.LastPort.DepartureDt.HasValue)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Arrival', then field DepartureDt is required.");
                    }
                    if (notice.ArriveDepart.LastPort.LastPortCountry == null)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Arrival', then field LastPortCountry is required.");
                    }
                    if (notice.ArriveDepart.LastPort.LastPortCountryCode == null)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Arrival', then field LastPortCountryCode is required.");
                    }
                    if (notice.ArriveDepart.LastPort.LastPortCountryCode == "US" && notice.ArriveDepart.LastPort.LastPortState == null)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Arrival' and LastPortCountryCode is 'US', then field LastPortState is required.");
                    }
                    if (notice.ArriveDepart.LastPort.LastPortName == null)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Arrival', then field LastPortName is required.");
                    }
                    if (notice.ArriveDepart.LastPort.LastPortCountryCode != "US" && notice.ArriveDepart.LastPort.LastPortCode == null)
                    {
                        yield return ValidationHelper.Error("If the field NoticeType is 'Arrival' and LastPortCountryCode is not 'US', then field LastPortCode is required.");
                    }
                }
            }
            // Regla 2.4.4.3.D.10
            if (notice.ArriveDepart.LastPort != null)
            {
                if (notice.ArriveDepart.LastPort.LastPortCountryCode == "US")
                {
                    yield return ValidationHelper.RequireNotNull(notice.ArriveDepart.LastPort.LastPortState, "LastPortState");
                }
                else if (notice.ArriveDepart.LastPort.LastPortState != null)
                {
                    yield return ValidationHelper.Error("The field LastPortState should be left empty when the LastPortCountry is not US.");
                }
                // Regla 2.4.4.3.E.5
                if (notice.ArriveDepart.LastPort.LastPortCountryCode != null && notice.ArriveDepart.LastPort.LastPortCountry != null &&
                !XmlLists.Instance.CountryList.Countries.Any(c => (c.CountryName == notice.ArriveDepart.LastPort.LastPortCountry)
                                                                  && (c.IsoCode == notice.ArriveDepart.LastPort.LastPortCountryCode)))
                {
                    yield return ValidationHelper.Error("The value of fields LastPortCountry and LastPortCountryCode should correspond.");
                }

                // The same one-of-two rule holds here: LastPortName or LastPortPlace, never both
                // and never neither.
                if (notice.ArriveDepart.LastPort.LastPortName != null)
                {
                    if (notice.ArriveDepart.LastPort.LastPortPlace != null)
                    {
                        yield return ValidationHelper.Error("The field LastPortPlace should be left empty when the LastPortName is filled in.");
                    }
                }
                else if (notice.ArriveDepart.LastPort.LastPortPlace == null)
                {
                    yield return ValidationHelper.Error("The field LastPortPlace should be filled in when no LastPortName is selected.");
                }
            }
            // Regla 2.4.4.5.A.1
            if (notice.CdcList != null)
            {
                // Each Cdc entry is checked on its own, so one entry can produce several messages.
                // The messages carry no index, so repeats across entries look the same.
                foreach (var cdc in notice.CdcList.Cdcs)
                {
                    // State handling follows the port rule: a 'US' destination requires a state,
                    // and any other code, null included, forbids one.
                    if (cdc.DestinationCountryCode == "US")
                    {
                        yield return ValidationHelper.RequireNotNull(cdc.DestinationState, "DestinationState");
                    }
                    else if (cdc.DestinationState != null)
                    {
                        yield return ValidationHelper.Error("The field DestinationState should be left empty when the DestinationCountryCode is not US.");
                    }
                    // Regla 2.4.4.5.A.4
                    if (cdc.DestinationCountryCode != null && cdc.DestinationCountry != null && 
                    !XmlLists.Instance.CountryList.Countries.Any(c => (c.CountryName == cdc.DestinationCountry) && (c.IsoCode == cdc.DestinationCountryCode)))
                    {
                        yield return ValidationHelper.Error("The value of fields DestinationCountry and DestinationCountryCode should correspond.");
                    }
                    if (cdc.DestinationPortName != null)
                    {
                        if (cdc.DestinationPlace != null)
                        {
                            yield return ValidationHelper.Error("The field DestinationPlace should be left empty when the DestinationPortName is filled in.");
                        }
                    }
                    else if (cdc.DestinationPlace == null)
                    {
                        yield return ValidationHelper.Error("The field DestinationPlace should be filled in when no DestinationPortName is selected.");
                    }
                    // Blocked names in Lists are stored upper-case and the input is upper-cased
                    // before Contains, so 'Virgin Islands, U.S.' matches. Beyond casing, the match
                    // is exact, so extra spaces or different punctuation are not caught.
                    if (cdc.DestinationCountry != null && Lists.DisallowedPortCountries.Contains(cdc.DestinationCountry.ToUpper()))
                    {
                        yield return ValidationHelper.Error("Cdc Destination Country " + cdc.DestinationCountry + " is not allowed.");
                    }
                    // Regla 2.4.4.5.A.8
                    if (cdc.AmtNumeric == 0 && cdc.AmtUnit.ToLower() != "residue")
                    {
                        // A zero amount passes only when the lower-cased unit is 'residue': 0 with
                        // 'Residue' passes, while 0 with 'kg' fails. Non-zero amounts are not
                        // checked here.
                        yield return ValidationHelper.Error("Cdc amount can only be 0 when the selected unit is residue.");
                    }
                }
            }

            // Regla 2.4.4.5.A.12
            if (notice.PreviousForeignPortList != null)
            {
                // Each previous foreign port needs both dates, a country and a country code.
                // Unlike the other port sections, no country name and code correspondence is
                // checked.
                foreach (var fp in notice.PreviousForeignPortList.PreviousForeignPorts)
                {
                    if (!fp.ArrivalDt.HasValue)
                    {
                        yield return ValidationHelper.Error("If a previous foreign port is provided, then the field ArrivalDt is required.");
                    }
                    if (!fp.DepartureDt.HasValue)
                    {
                        yield return ValidationHelper.Error("If a previous foreign port is provided, then the field DepartureDt is required.");
                    }
                    if (fp.PreviousCountry == null)
                    {
                        yield return ValidationHelper.Error("If a previous foreign port is provided, then the field PreviousCountry is required.");
                    }
                    if (fp.PreviousCountryCode == null)
                    {
                        yield return ValidationHelper.Error("If a previous foreign port is provided, then the field PreviousCountryCode is required.");
                    }
                    // PreviousPortCode is required only when a port name is given. A port that has
                    // only PreviousPlace set needs no code.
                    if (fp.PreviousPortName != null)
                    {
                        if (fp.PreviousPortCode == null)
                        {
                            yield return ValidationHelper.Error("If a previous foreign port is provided, then the field PreviousPortCode is required.");
                        }
                        if (fp.PreviousPlace != null)
                        {
                            yield return ValidationHelper.Error("The field PreviousPlace should be left empty when the PreviousPortName is filled in.");
                        }
                    }
                    else if (fp.PreviousPlace == null)
                    {
                        yield return ValidationHelper.Error("The field PreviousPlace should be filled in when no PreviousPortName is selected.");
                    }
                    if (fp.PreviousCountry != null && Lists.DisallowedPortCountries.Contains(fp.PreviousCountry.ToUpper()))
                    {
                        // Uses the same upper-cased lookup in DisallowedPortCountries as the Cdc
                        // destination check above.
                        yield return ValidationHelper.Error("Previus Foreign Port Country " + fp.PreviousCountry + " is not allowed.");
                    }
                }
            }
						// A null CrewList and an empty one both produce the same single message,
						// so at least one crew entry is required.
						if (notice.CrewList != null)
						{
								// Regla 2.4.4.6 Crew visitor types
								if (!notice.CrewList.Crews.Any())
								{
										yield return ValidationHelper.Error("The notice should contain at least one crew member.");
								}
								else
								{
										// For each crew member, three country name and code pairs
										// are matched against the shared country list. Each match
										// is skipped when either half of its pair is null.
										foreach (var crew in notice.CrewList.Crews)
										{
												//Reglas 2.4.4.6.A.3 y 2.4.4.6.A.9
												if (crew.NationalityCode != null && crew.Nationality != null && 
                        !XmlLists.Instance.CountryList.Countries.Any(c => (c.CountryName == crew.Nationality) && (c.IsoCode == crew.NationalityCode)))
												{
														yield return ValidationHelper.Error("The value of fields Nationality and NationalityCode should correspond.");
												}
                                                if (crew.CountryResidenceCode != null && crew.CountryResidence != null && 
                        !XmlLists.Instance.CountryList.Countries.Any(c => (c.CountryName == crew.CountryResidence) && (c.IsoCode == crew.CountryResidenceCode)))
												{
														yield return ValidationHelper.Error("The value of fields CountryResidence and CountryResidenceCode should correspond.");
												}
                                                if (crew.IdCountryCode != null && crew.IdCountry != null && 
                        !XmlLists.Instance.CountryList.Countries.Any(c => (c.CountryName == crew.IdCountry) && (c.IsoCode == crew.IdCountryCode)))
												{
														yield return ValidationHelper.Error("The value of fields IdCountry and IdCountryCode should correspond.");
												}
												//Reglas 2.4.4.6.A.13 y 2.4.4.6.A.15
												if (crew.EmbarkPortName != null)
												{
														// EmbarkPortName and EmbarkPlace are exclusive, as
														// with the port sections. No matching rule is
														// applied to the debark side here.
														if (crew.EmbarkPlace != null)
														{
																yield return ValidationHelper.Error("The field EmbarkPlace should be left empty when the field EmbarkPortName is filled in.");
														}
												}
												else if (crew.EmbarkPlace == null)
												{
														yield return ValidationHelper.Error("The field EmbarkPlace should be filled in when no EmbarkPortName is selected.");
												}
												// Embark and debark countries are blocked by name
												// against Lists.DisallowedPortCountries after
												// upper-casing.
												if (crew.EmbarkCountry != null && Lists.DisallowedPortCountries.Contains(crew.EmbarkCountry.ToUpper()))
												{
														yield return ValidationHelper.Error("Crew Embark country " + crew.EmbarkCountry + " is not allowed.");
												}
												if (crew.DebarkCountry != null && Lists.DisallowedPortCountries.Contains(crew.DebarkCountry.ToUpper()))
												{
														yield return ValidationHelper.Error("Crew Debark country " + crew.DebarkCountry + " is not allowed.");
												}
										}
								}
						}
						else
						{
								yield return ValidationHelper.Error("The notice should contain at least one crew member.");
						}
						// A missing NoncrewList is accepted; unlike crew, no minimum count
						// applies.
						if (notice.NoncrewList != null)
            {
                // Non-crew entries get the crew's three country pair checks, plus secondary ID
                // country and US address state checks.
                foreach (var noncrew in notice.NoncrewList.Noncrews)
                {
                    // Regla 2.4.4.7.A.3
                    if (noncrew.NationalityCode != null && noncrew.Nationality != null && 
                    !XmlLists.Instance.CountryList.Countries.Any(c => (c.CountryName == noncrew.Nationality) && (c.IsoCode == noncrew.NationalityCode)))
                    {
                        yield return ValidationHelper.Error("The value of fields Nationality and NationalityCode should correspond.");
                    }
                    // Regla 2.4.4.7.A.5
                    if (noncrew.CountryResidenceCode != null && noncrew.CountryResidence != null && 
                    !XmlLists.Instance.CountryList.Countries.Any(c => (c.CountryName == noncrew.CountryResidence) && (c.IsoCode == noncrew.CountryResidenceCode)))
                    {
                        yield return ValidationHelper.Error("The value of fields CountryResidence and CountryResidenceCode should correspond.");
                    }
                    if (noncrew.IdCountryCode != null && noncrew.IdCountry != null && 
                    !XmlLists.Instance.CountryList.Countries.Any(c => (c.CountryName == noncrew.IdCountry) && (c.IsoCode == noncrew.IdCountryCode)))
                    {
                        yield return ValidationHelper.Error("The value of fields IdCountry and IdCountryCode should correspond.");
                    }
                    // Regla 2.4.4.7.A.
                    if (noncrew.UsAddressStateAbbr != null && noncrew.UsAddressState != null && 
                    !XmlLists.Instance.StateList.States.Any(s=> (s.Name == noncrew.UsAddressState) && (s.Abbreviation == noncrew.UsAddressStateAbbr)))
                    {
                        // UsAddressState must match a state list entry on both Name and
                        // Abbreviation. This is the only check that uses
                        // XmlLists.Instance.StateList.
                        yield return ValidationHelper.Error("The value of fields UsAddressState and UsAddressStateAbbr should correspond.");
                    }
                    if (noncrew.SecondaryIdCountryCode != null && noncrew.SecondaryIdCountry != null && 
                    !XmlLists.Instance.CountryList.Countries.Any(c => (c.CountryName == noncrew.SecondaryIdCountry) && (c.IsoCode == noncrew.SecondaryIdCountryCode)))
                    {
                        yield return ValidationHelper.Error("The value of fields SecondaryIdCountry and SecondaryIdCountryCode should correspond.");
                    }
                    if (noncrew.EmbarkCountry != null && Lists.DisallowedPortCountries.Contains(noncrew.EmbarkCountry.ToUpper()))
                    {
                        yield return ValidationHelper.Error("Non Crew Embark country " + noncrew.EmbarkCountry + " is not allowed.");
                    }
                    if (noncrew.DebarkCountry != null && Lists.DisallowedPortCountries.Contains(noncrew.DebarkCountry.ToUpper()))
                    {
                        yield return ValidationHelper.Error("Non Crew Debark country " + noncrew.DebarkCountry + " is not allowed.");
                    }
                }
            }
						// The vessel is checked by flag code and by flag name separately, so a
						// vessel whose FlagCode is 'vi' and whose Flag is the blocked name yields
						// two messages.
						if (notice.Vessel.FlagCode != null && Lists.DisallowedPortFlagCodes.Contains(notice.Vessel.FlagCode.ToUpper()))
						{
								yield return ValidationHelper.Error("Vessel flagcode " + notice.Vessel.FlagCode + " is not allowed.");
						}
            if (notice.Vessel.Flag != null && Lists.DisallowedPortCountries.Contains(notice.Vessel.Flag.ToUpper()))
            {
                yield return ValidationHelper.Error("Vessel flag " + notice.Vessel.Flag + " is not allowed.");
            }
            // NextPort and LastPort countries go through the same upper-cased blocked-name test as
            // the Cdc and crew entries. Each present port is checked on its own.
            if (notice.ArriveDepart != null)
            {
                if (notice.ArriveDepart.NextPort != null && notice.ArriveDepart.NextPort.NextPortCountry != null && Lists.DisallowedPortCountries.Contains(notice.ArriveDepart.NextPort.NextPortCountry.ToUpper()))
                {
                    yield return ValidationHelper.Error("Next Port Country " + notice.ArriveDepart.NextPort.NextPortCountry + " is not allowed.");
                }
                if (notice.ArriveDepart.LastPort != null && notice.ArriveDepart.LastPort.LastPortCountry != null && Lists.DisallowedPortCountries.Contains(notice.ArriveDepart.LastPort.LastPortCountry.ToUpper()))
                {
                    yield return ValidationHelper.Error("Last Port Country " + notice.ArriveDepart.LastPort.LastPortCountry + " is not allowed.");
                }
            }
        }
    }
}

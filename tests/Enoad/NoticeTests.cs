using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad;
using GaldaTro.Orilla.Enoad.Domain;
using GaldaTro.Orilla.Enoad.ViewModels;
using GaldaTro.Orilla.Enoad.Xml;
using Xunit;

namespace GaldaTro.Orilla.Tests.Enoad
{
    public class NoticeTests
    {
        /// <summary>An arrival notice with every required field filled in.</summary>
        private static Notice CompleteNotice()
        {
            var notice = new Notice();
            notice.NoticeDetails.NoticeId = "3f2a9c1e-0b4d-4e6a-9f21-7c8d5e6a1b2c";
            notice.NoticeDetails.NoticeTransactionType = "Initial";
            notice.NoticeDetails.NoticeType = "Arrival";
            notice.NoticeDetails.Version = 1.0m;
            notice.Voyage.VoyageType = "Foreign to US";
            notice.Voyage.ClosedLoopVoyage = "No";
            notice.Voyage.LessThan24hr = "No";
            var v = notice.Vessel;
            v.Name = "Nordic Star"; v.CallSign = "LAXY5"; v.IdType = "IMO Number"; v.IdNum = "9074729";
            v.Flag = "Norway"; v.FlagCode = "NO"; v.Owner = v.Operator = v.Charterer = "Nordic Shipping AS";
            v.ClassSociety = "DNV"; v.Oce = "Operational"; v.CvssaOnboard = "Yes"; v.VesselResponsePlan = "No";
            v.LongshoremanWorkDeclaration = "No"; v.LessThan300gt = "No"; v.NewBuild = "No";
            v.Issc = new Issc { IsscType = "ISSC" };
            v.CompCert = new CompCert { Agency = "DNV", IssuedDt = new DateTime(2024, 1, 15), ExpirationDt = new DateTime(2029, 1, 14) };
            v.VesselLoc.Coords = new Coords { LatDeg = 29, LatMin = 20, LatSec = 0, NS = "N", LongDeg = 94, LongMin = 45, LongSec = 0, EW = "W" };
            var ad = notice.ArriveDepart;
            ad.Arrive.ArriveDt = new DateTime(2025, 6, 1); ad.Arrive.ArriveTimeString = "08:00:00";
            ad.Arrive.PortOrPlace = "Houston"; ad.Arrive.City = "Houston"; ad.Arrive.State = "Texas"; ad.Arrive.Facility = "Barbours Cut";
            ad.Depart.DepartDt = new DateTime(2025, 6, 3); ad.Depart.DepartTimeString = "18:00:00";
            ad.NextPort.ArriveDt = new DateTime(2025, 6, 9); ad.NextPort.ArriveTimeString = "06:00:00";
            ad.NextPort.NextPortCountry = "Canada"; ad.NextPort.NextPortCountryCode = "CA";
            ad.NextPort.NextPortName = "Halifax"; ad.NextPort.NextPortCode = "CAHAL";
            ad.LastPort.ArriveDt = new DateTime(2025, 5, 10); ad.LastPort.DepartureDt = new DateTime(2025, 5, 12);
            ad.LastPort.LastPortCountry = "Netherlands"; ad.LastPort.LastPortCountryCode = "NL";
            ad.LastPort.LastPortName = "Rotterdam"; ad.LastPort.LastPortCode = "NLRTM";
            ad.Contact.Name = "Ola Hansen"; ad.Contact.Phone = "+47 55 00 00 00"; ad.Contact.Email = "ops@nordic.example";
            notice.Cargo.CdcOnBoard = "No";
            notice.Cargo.InBallast = "Yes";
            notice.CrewList.Crews.Add(new Crew
            {
                Position = "Master", LastName = "Hansen", FirstName = "Ola", BirthDt = new DateTime(1970, 3, 1), Sex = "Male",
                Nationality = "Norway", NationalityCode = "NO", CountryResidence = "Norway", CountryResidenceCode = "NO",
                IdType = "Passport Number", IdNum = "P1234567", EmbarkCountry = "Norway", EmbarkCountryCode = "NO",
                EmbarkPortName = "Bergen", EmbarkDate = new DateTime(2025, 4, 1)
            });
            return notice;
        }

        private static List<string> Messages(Notice notice) =>
            notice.Validate().Concat(CustomValidations.Validate(notice)).Where(m => m != null).ToList();

        private static string ToXml(Notice notice)
        {
            var writer = new StringWriter();
            new XmlSerializer(typeof(Notice)).Serialize(writer, notice);
            return writer.ToString();
        }

        [Fact]
        public void CompleteNoticeValidatesAndReadsBackEqualFromItsXml()
        {
            var notice = CompleteNotice();
            Assert.Empty(Messages(notice));

            var xml = ToXml(notice);
            var read = (Notice)new XmlSerializer(typeof(Notice)).Deserialize(new StringReader(xml));

            Assert.Contains("<LAT_DEG>29</LAT_DEG>", xml);
            Assert.Equal(xml, ToXml(read));
            Assert.Empty(Messages(read));
        }

        [Fact]
        public void MissingFieldsAndBadFormatsAreReportedByName()
        {
            var cases = new (Action<Notice> Change, string Message)[]
            {
                (n => n.Vessel.Name = null, "The field Name is required."),
                // Patterns must match the whole value.
                (n => n.NoticeDetails.NoticeId += "0", "The field NoticeId has an invalid format."),
                (n => n.Voyage.ClosedLoopVoyage = "No way", "The field ClosedLoopVoyage has an invalid format."),
                (n => n.Vessel.IdNum = "90747A9", "If the value of IdType is 'IMO Number', then IdNumber should be exactly 7 digits."),
                (n => n.ArriveDepart.Contact.Email = null, "The field Email is required."),
                (n => n.Vessel.CompCert.ExpirationDt = null, "Comp cert: the fields Agency, IssuedDt and ExpirationDt are all required."),
                (n => n.Vessel.FuelTypeList.FuelTypes.Add(new GaldaTro.Orilla.Enoad.Domain.FuelType()), "The field FuelTypeDesc is required."),
                (n => n.Voyage.VoyageType = "US to Foreign", "The field VoyageType should be one of: US to US, Foreign to US, Foreign to Saint Lawrence Seaway."),
                (n => n.CdcList = new CdcList { Cdcs = { new Cdc { UnNumberPsn = "1203 GASOLINE", AmtNumeric = 100000000m, AmtUnit = "Tons", DestinationPlace = "At sea" } } },
                    "The field AmtNumeric should be at most 99999999.99."),
            };
            // Limits read the same under a culture whose decimal separator is a comma.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                foreach (var c in cases)
                {
                    var notice = CompleteNotice();
                    c.Change(notice);
                    Assert.Equal(new[] { c.Message }, Messages(notice));
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ReferenceListsLoadAndFeedThePortPickers()
        {
            foreach (var property in typeof(XmlLists).GetProperties().Where(p => p.PropertyType.Name.StartsWith("ObservableCollection")))
            {
                var items = ((IList)property.GetValue(XmlLists.Instance)).Cast<object>().ToList();
                Assert.True(items.Count > 1 && items[0] == null, property.Name);
            }

            var notice = new Notice();
            var next = new NoticeViewModel(notice).ArriveDepartViewModel.NextPortViewModel;
            notice.ArriveDepart.NextPort.NextPortCountryCode = "NO";
            notice.ArriveDepart.NextPort.NextPortCode = "NOBGO";
            Assert.Equal("Norway", notice.ArriveDepart.NextPort.NextPortCountry);
            Assert.Equal("Bergen", notice.ArriveDepart.NextPort.NextPortName);
            Assert.Equal(new[] { "", "Bergen", "Oslo" }, next.NextPortNameViewModel.PortNames);
            Assert.False(next.NextPortStateViewModel.IsEnabled);

            notice.ArriveDepart.NextPort.NextPortCountryCode = "US";
            notice.ArriveDepart.NextPort.NextPortState = "Texas";
            Assert.Contains("Texas", next.NextPortStateViewModel.States);
            Assert.Equal(new[] { "", "Galveston", "Houston" }, next.NextPortNameViewModel.PortNames);
        }
    }
}

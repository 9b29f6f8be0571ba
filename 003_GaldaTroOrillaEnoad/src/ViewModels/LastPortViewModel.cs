/*
 * Links the fields of one LastPort record so that changing one updates the others. Country name
 * and ISO code look each other up, and the country code drives the state list. Country code and
 * state drive the port-name choices, while country code and port name drive the port-code choices.
 * Every child wraps the same record, and each handler listens to the record's PropertyChanged for
 * specific property names. Three children are seeded from the record's current values at
 * construction; the two country children read the record directly and need no seeding.
 */
using GaldaTro.Orilla.Enoad.Domain;
using GaldaTro.Orilla.Enoad.Xml;
using System.ComponentModel;

namespace GaldaTro.Orilla.Enoad.ViewModels
{
    public class LastPortViewModel
    {
        public LastPort LastPort { get; private set; }

        public CountryNameViewModel<LastPort> LastPortCountryViewModel { get; private set; }
        public CountryIsoCodeViewModel<LastPort> LastPortCountryCodeViewModel { get; private set; }
        public StateViewModel LastPortStateViewModel { get; private set; }
        public PortNameViewModel<LastPort> LastPortNameViewModel { get; private set; }
        public PortCodeViewModel<LastPort> LastPortCodeViewModel { get; private set; }

        public LastPortViewModel(Domain.LastPort lastPort)
        {
            LastPort = lastPort;
            LastPortCountryViewModel = new CountryNameViewModel<LastPort>(LastPort, np => np.LastPortCountry);
            // A code change looks up the matching name, and the next handler does the reverse. A
            // write on one side reaches the other only when the record reports the change.
            LastPort.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != "LastPortCountryCode") return;
                LastPortCountryViewModel.SetCountryIsoCode(LastPort.LastPortCountryCode);
            };

            LastPortCountryCodeViewModel = new CountryIsoCodeViewModel<LastPort>(LastPort, np => np.LastPortCountryCode);
            LastPort.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != "LastPortCountry") return;
                LastPortCountryCodeViewModel.SetCountryName(LastPort.LastPortCountry);
            };

            LastPortStateViewModel = new StateViewModel();
            LastPortStateViewModel.SetCountry(lastPort.LastPortCountryCode);
            lastPort.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != "LastPortCountryCode") return;
                LastPortStateViewModel.SetCountry(lastPort.LastPortCountryCode);
            };

            LastPortNameViewModel = new PortNameViewModel<LastPort>(lastPort, lp => lp.LastPortName);
            LastPortNameViewModel.SetCountryCodeAndStateName(lastPort.LastPortCountryCode, lastPort.LastPortState);
            lastPort.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                // A change of country code or state narrows the port names. A port code change
                // instead asks the name child to look up the port by country and code.
                if (args.PropertyName == "LastPortCountryCode" || args.PropertyName == "LastPortState")
                    LastPortNameViewModel.SetCountryCodeAndStateName(lastPort.LastPortCountryCode, lastPort.LastPortState);
                if (args.PropertyName == "LastPortCode")
                    LastPortNameViewModel.SetPortCode(lastPort.LastPortCountryCode, lastPort.LastPortCode);
            };

            LastPortCodeViewModel = new PortCodeViewModel<LastPort>(LastPort, np => np.LastPortCode);
            // This seeding writes LastPortCode. The port-code handler above is already attached,
            // so if the record reports that write, it flows on into the name child.
            LastPortCodeViewModel.SetCountryCodeAndPortName(LastPort.LastPortCountryCode, LastPort.LastPortName);
            lastPort.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != "LastPortCountryCode" && args.PropertyName != "LastPortName") return;
                LastPortCodeViewModel.SetCountryCodeAndPortName(LastPort.LastPortCountryCode, LastPort.LastPortName); 
            };
        }
    }
}

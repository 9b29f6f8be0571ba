/*
 * Keeps the fields of one NextPort record consistent while it is edited. Five children share the
 * record: a country-name child and a country-code child that translate into each other, and a
 * state list keyed on the country code. The other two are port-name choices keyed on country code
 * and state, and port-code choices keyed on country code and port name. Handlers on the record's
 * PropertyChanged route each reported property name to the children that depend on it.
 */
using GaldaTro.Orilla.Enoad.Domain;
using GaldaTro.Orilla.Enoad.Xml;
using System.ComponentModel;

namespace GaldaTro.Orilla.Enoad.ViewModels
{
    public class NextPortViewModel
    {
        public NextPort NextPort { get; private set; }

        public CountryNameViewModel<NextPort> NextPortCountryViewModel { get; private set; }
        public CountryIsoCodeViewModel<NextPort> NextPortCountryCodeViewModel { get; set; }
        public StateViewModel NextPortStateViewModel { get; private set; }
        public PortNameViewModel<NextPort> NextPortNameViewModel { get; private set; }
        public PortCodeViewModel<NextPort> NextPortCodeViewModel { get; private set; }

        public NextPortViewModel(Domain.NextPort nextPort)
        {
            NextPort = nextPort;
            NextPortCountryViewModel = new CountryNameViewModel<NextPort>(nextPort, np => np.NextPortCountry);
            // When NextPortCountryCode changes, the handlers attached in this constructor are
            // subscribed in this order: name lookup, state list, port names, then port codes.
            nextPort.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != "NextPortCountryCode") return;
                NextPortCountryViewModel.SetCountryIsoCode(nextPort.NextPortCountryCode);
            };

            NextPortCountryCodeViewModel = new CountryIsoCodeViewModel<NextPort>(nextPort, np => np.NextPortCountryCode);
            nextPort.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != "NextPortCountry") return;
                NextPortCountryCodeViewModel.SetCountryName(nextPort.NextPortCountry);
            };

            NextPortStateViewModel = new StateViewModel();
            // Seeding with the current code gives the state list a starting value before any
            // change is reported.
            NextPortStateViewModel.SetCountry(nextPort.NextPortCountryCode);
            nextPort.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != "NextPortCountryCode") return;
                NextPortStateViewModel.SetCountry(nextPort.NextPortCountryCode);
            };

            NextPortNameViewModel = new PortNameViewModel<NextPort>(nextPort, np => np.NextPortName);
            NextPortNameViewModel.SetCountryCodeAndStateName(nextPort.NextPortCountryCode, nextPort.NextPortState);
            nextPort.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName == "NextPortCountryCode" || args.PropertyName == "NextPortState")
                    NextPortNameViewModel.SetCountryCodeAndStateName(nextPort.NextPortCountryCode, nextPort.NextPortState);
                // A port code entered directly goes to the name child, which finds the matching
                // port name.
                if (args.PropertyName == "NextPortCode")
                    NextPortNameViewModel.SetPortCode(nextPort.NextPortCountryCode, nextPort.NextPortCode);
            };

            NextPortCodeViewModel = new PortCodeViewModel<NextPort>(nextPort, np => np.NextPortCode);
            // Runs after the port-name handler is attached. If the record reports the port code
            // written here, that change also reaches SetPortCode.
            NextPortCodeViewModel.SetCountryCodeAndPortName(nextPort.NextPortCountryCode, nextPort.NextPortName);
            nextPort.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != "NextPortCountryCode" && args.PropertyName != "NextPortName") return;
                NextPortCodeViewModel.SetCountryCodeAndPortName(nextPort.NextPortCountryCode, nextPort.NextPortName);
            };
        }
    }
}

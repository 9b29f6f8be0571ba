/*
 * Prepares a Depart record for editing by pairing it with a port-or-place child. That child
 * receives the record's State at construction and again on every State change the record reports.
 */
using GaldaTro.Orilla.Enoad.Domain;
using GaldaTro.Orilla.Enoad.Xml;
using System.ComponentModel;

namespace GaldaTro.Orilla.Enoad.ViewModels
{
    public class DepartViewModel
    {
        public Depart Depart { get; private set; }


        public PortOrPlaceViewModel<Depart> PortOrPlaceViewModel { get; private set; }

        public DepartViewModel(Domain.Depart depart)
        {
            Depart = depart;

            // The lambda selects the PortOrPlace property for the child to work on.
            PortOrPlaceViewModel = new PortOrPlaceViewModel<Depart>(depart, d => d.PortOrPlace);
            PortOrPlaceViewModel.SetStateName(depart.State);
            depart.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != "State") return;
                PortOrPlaceViewModel.SetStateName(depart.State);
            };
        }
    }
}

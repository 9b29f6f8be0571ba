/*
 * Prepares an Arrive record for editing. It provides a port-or-place child kept in step with the
 * record's State, and a list of selectable state names.
 */
using GaldaTro.Orilla.Enoad.Domain;
using GaldaTro.Orilla.Enoad.Xml;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace GaldaTro.Orilla.Enoad.ViewModels
{
    public class ArriveViewModel
    {
        public Arrive Arrive { get; private set; }
        public PortOrPlaceViewModel<Arrive> PortOrPlaceViewModel { get; private set; }
        public ObservableCollection<string> States { get; private set; }


        public ArriveViewModel(Arrive arrive)
        {
            Arrive = arrive;

            PortOrPlaceViewModel = new PortOrPlaceViewModel<Arrive>(arrive, a => a.PortOrPlace);
            // Seeds the child with the current state; the handler then refreshes it each time
            // Arrive reports a State change.
            PortOrPlaceViewModel.SetStateName(arrive.State);
            arrive.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != "State") return;
                PortOrPlaceViewModel.SetStateName(arrive.State);
            };

            States = new ObservableCollection<string>(XmlLists.Instance.PortStateList.PortStates.OrderBy(ps => ps.StateName).Select(ps => ps.StateName).Distinct());
            // Index 0 is an empty entry, so that no state can be chosen. The list is built once
            // and is not refreshed afterwards.
            States.Insert(0, String.Empty);
        }
    }
}

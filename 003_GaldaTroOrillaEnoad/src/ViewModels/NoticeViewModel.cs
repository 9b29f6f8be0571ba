/*
 * Builds the view model tree for one Notice: voyage, vessel, arrival and departure, and previous
 * foreign ports. Each part is built from the matching part of the notice.
 */
using GaldaTro.Orilla.Enoad.Domain;
using System.ComponentModel;

namespace GaldaTro.Orilla.Enoad.ViewModels
{
    public class NoticeViewModel
    {
        public Notice Notice { get; set; }
        public VoyageViewModel VoyageViewModel { get; set; }
        public VesselViewModel VesselViewModel { get; set; }
        public ArriveDeparteViewModel ArriveDepartViewModel { get; set; }
        public PreviousForeignPortListViewModel PreviousForeignPortListViewModel { get; set; }

        public NoticeViewModel(Notice notice)
        {
            Notice = notice;
            VoyageViewModel = new VoyageViewModel(Notice.Voyage);
            // The voyage child receives the notice type now and again whenever NoticeDetails
            // reports a NoticeType change. The handler reads VoyageViewModel at event time, so a
            // replacement assigned through the public setter also receives later updates.
            VoyageViewModel.SetNoticeType(Notice.NoticeDetails.NoticeType);
            Notice.NoticeDetails.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName != "NoticeType") return;
                VoyageViewModel.SetNoticeType(Notice.NoticeDetails.NoticeType);
            };

            VesselViewModel = new VesselViewModel(Notice.Vessel);

            ArriveDepartViewModel = new ArriveDeparteViewModel(Notice.ArriveDepart);

            PreviousForeignPortListViewModel = new PreviousForeignPortListViewModel(Notice.PreviousForeignPortList);
        }
    }
}

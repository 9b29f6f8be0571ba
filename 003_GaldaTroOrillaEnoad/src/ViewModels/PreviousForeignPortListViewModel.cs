using GaldaTro.Orilla.Enoad.Domain;

namespace GaldaTro.Orilla.Enoad.ViewModels
{
    /// <summary>
    /// Supplies the previous foreign ports editor. The list is optional on the notice, so it may
    /// be null.
    /// </summary>
    public class PreviousForeignPortListViewModel
    {
        /// <summary>
        /// The list being edited, or null when the notice has none.
        /// </summary>
        public PreviousForeignPortList PreviousForeignPortList { get; private set; }

        public PreviousForeignPortListViewModel(PreviousForeignPortList previousForeignPortList)
        {
            PreviousForeignPortList = previousForeignPortList;
        }
    }
}

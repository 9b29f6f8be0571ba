using GaldaTro.Orilla.Enoad.Domain;

namespace GaldaTro.Orilla.Enoad.ViewModels
{
    /// <summary>
    /// Supplies the vessel editor with the vessel record; the choice lists are in XmlLists.
    /// </summary>
    public class VesselViewModel
    {
        /// <summary>
        /// The vessel being edited.
        /// </summary>
        public Vessel Vessel { get; private set; }

        public VesselViewModel(Vessel vessel)
        {
            Vessel = vessel;
        }
    }
}

/*
 * NoncrewList wraps an observable collection of Noncrew records that the XmlSerializer writes as
 * repeated NONCREW elements with no wrapper. Validate flattens the messages from every item's own
 * Validate into one lazy sequence.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using GaldaTro.Orilla.Enoad.Properties;

namespace GaldaTro.Orilla.Enoad.Domain
{
	public class NoncrewList : INotifyPropertyChanged
	{
		/// <summary>
		/// The field starts as an empty collection, so Noncrews is never null unless a caller
		/// assigns null.
		/// </summary>
		private ObservableCollection<Noncrew> _noncrews = new ObservableCollection<Noncrew>();

		[XmlElement(ElementName = "NONCREW", Order = 0)]
		public ObservableCollection<Noncrew> Noncrews
		{ 
			get { return _noncrews; } 
			set 
			{
				// This compares references, so assigning the same collection raises no event, and
				// adding or removing items raises CollectionChanged on the collection, not
				// PropertyChanged here.
				if (value == _noncrews)
					return;
				
				_noncrews = value;
				OnPropertyChanged();
			} 
		}

		public IEnumerable<string> Validate()
		{
			// A null collection yields no messages.
			if (Noncrews != null)
			{
				foreach (Noncrew noncrew in Noncrews)
				{
					// Messages come in collection order, and changing the collection while this is
					// being enumerated throws InvalidOperationException.
					foreach (string message in noncrew.Validate())
						yield return message;
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}

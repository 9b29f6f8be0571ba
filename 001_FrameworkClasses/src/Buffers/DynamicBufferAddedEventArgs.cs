using System;

namespace FrameworkClasses.Buffers
{
	/// <summary>The "New bytes available" event arguments for the "DynamicBuffer" class.</summary>
	public class DynamicBufferAddedEventArgs : EventArgs
	{

		/// <summary>The buffer involved in this event.</summary>
		public DynamicBuffer Buffer { get; private set; }

		/// <summary>The number of bytes made available in the buffer.</summary>
		public int Count { get; private set; }

		/// <summary>The total number of bytes available in the buffer.</summary>
		public int TotalAvailable { get; private set; }

		/// <summary>Create a new instance of this class.</summary>
		public DynamicBufferAddedEventArgs(DynamicBuffer buffer, int count)
		{

			Buffer = buffer;
			Count = count;
			// TotalAvailable is taken from buffer.Count when the arguments are built, so it
			// already includes the count just added. It does not follow later changes.
			TotalAvailable = buffer.Count;

		}

	}
}

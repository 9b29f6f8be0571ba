using System;

namespace FrameworkClasses.Buffers {
	/// <summary>The "Buffer empty" event arguments for the "DynamicBuffer" class.</summary>
	public class DynamicBufferEmptyEventArgs : EventArgs {

		/// <summary>The buffer involved in this event.</summary>
		public DynamicBuffer Buffer { get; private set; }

		/// <summary>Create a new instance of this class.</summary>
		public DynamicBufferEmptyEventArgs(DynamicBuffer buffer) {
			// Only the buffer is carried. Handlers read its current state themselves.
			Buffer = buffer;
		}

	}
}

namespace FrameworkClasses.Configuration {
	#region interface IMemoryManagerConfiguration

	/// <summary>The generalized configuration block required by the memory manager.</summary>
	public interface IMemoryManagerConfiguration {

		/// <summary>The amount of memory to be reserved for the service and secured from the application during pauses.</summary>
		int ReservedServerMemory { get; }

		/// <summary>Size of a buffer to use in receiving data from clients.  Generally you would use a size that guarantees to contain a complete message, as that will elliminate additional copying of the data.  512 bytes is a good default (that is what NetBIOS uses for its message size, for example).</summary>
		int ReceiveBufferSize { get; }

		/// <summary>Size of a buffer to use in sending data to clients.  Generally you would use a size that guarantees to contain a complete message, as that will elliminate additional copying of the data.  512 bytes is a good default (that is what NetBIOS uses for its message size, for example).</summary>
		int SendBufferSize { get; }

		/// <summary>Size of a fragment in a dynamic buffer.  2^16=65536 will give a very good throughput, and still relatively small initial memory consumption.</summary>
		int DynamicBufferFragmentSize { get; }

	}

	#endregion

}

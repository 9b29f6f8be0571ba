using System;
using FrameworkClasses.Configuration;

namespace FrameworkClasses.MemoryManagement {

	#region interface IServiceMemoryManager

	/// <summary>The interface of a memory manager class to be used by the frameworks of the services.</summary>
	public interface IServiceMemoryManager : IDisposable {

		/// <summary>Releases all buffers currently in the cache.</summary>
		void Clear();

		/// <summary>Returns a buffer to the cache.</summary>
		/// <param name="buffer">The buffer to return.</param>
		void ReturnBuffer(byte[] buffer);

		/// <summary>Takes a buffer from the cache.  If there is no available buffer of the desired size, a buffer of another size will be allocated (based on the rules of the cache manager), or a provisioned buffer will be used.</summary>
		/// <param name="bufferSize">The minimum desired size of the buffer to take.</param>
		/// <returns>A buffer with at least the given desired number of bytes.</returns>
		byte[] TakeBuffer(int bufferSize);

	}

	#endregion

}

using System.Collections.Concurrent;
using System.Threading;
using FrameworkClasses.Configuration;

namespace FrameworkClasses.MemoryManagement
{
    /// <summary>
    /// The thread-safe buffer pool of the socket services: returned buffers are kept per size and
    /// handed out again for the same size, as long as the kept buffers stay within
    /// ReservedServerMemory bytes; beyond that, returned buffers are left to the garbage collector.
    /// </summary>
    public class ServiceMemoryManager : IServiceMemoryManager
    {
        private readonly ConcurrentDictionary<int, ConcurrentBag<byte[]>> _freeBuffers = new ConcurrentDictionary<int, ConcurrentBag<byte[]>>();
        private readonly long _maxPooledBytes;
        private long _pooledBytes;

        /// <summary>Create a new memory manager.</summary>
        /// <param name="configuration">The memory configuration; ReservedServerMemory bounds the bytes kept for reuse.</param>
        public ServiceMemoryManager(IMemoryManagerConfiguration configuration)
        {
            this._maxPooledBytes = configuration.ReservedServerMemory;
        }

        /// <summary>Releases all buffers currently in the cache.</summary>
        public void Clear()
        {
            foreach (ConcurrentBag<byte[]> buffers in this._freeBuffers.Values)
            {
                byte[] buffer;
                while (buffers.TryTake(out buffer))
                    Interlocked.Add(ref this._pooledBytes, -buffer.Length);
            }
        }

        /// <summary>Returns a buffer to the cache.</summary>
        /// <param name="buffer">The buffer to return; the caller must not use it any more.</param>
        public void ReturnBuffer(byte[] buffer)
        {
            if (Interlocked.Add(ref this._pooledBytes, buffer.Length) > this._maxPooledBytes)
            {
                Interlocked.Add(ref this._pooledBytes, -buffer.Length);
                return;
            }

            this._freeBuffers.GetOrAdd(buffer.Length, size => new ConcurrentBag<byte[]>()).Add(buffer);
        }

        /// <summary>Takes a buffer of exactly the given size from the cache, or allocates one.</summary>
        /// <param name="bufferSize">The size of the buffer.</param>
        /// <returns>The buffer (its old content is not cleared).</returns>
        public byte[] TakeBuffer(int bufferSize)
        {
            ConcurrentBag<byte[]> buffers;
            byte[] buffer;
            if (this._freeBuffers.TryGetValue(bufferSize, out buffers) && buffers.TryTake(out buffer))
            {
                Interlocked.Add(ref this._pooledBytes, -buffer.Length);
                return buffer;
            }

            return new byte[bufferSize];
        }

        /// <summary>Releases all buffers currently in the cache.</summary>
        public void Dispose()
        {
            this.Clear();
        }
    }
}

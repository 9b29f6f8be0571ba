using System;
using System.Collections.Generic;
using FrameworkClasses.Configuration;
using FrameworkClasses.MemoryManagement;

namespace FrameworkClasses.Buffers
{
	/// <summary>
	/// A growable byte buffer made of fixed-size fragments taken from the memory manager. Bytes are
	/// appended at the end (Add) and taken from the front (Remove); the user index 0 is always the
	/// oldest byte held. Not thread-safe: one socket handler step uses it at a time.
	/// </summary>
	/// <remarks>
	/// Internal layout, shared with the DynamicBuffer*Enumerator classes: the data starts at
	/// <see cref="ReadOffset"/> in the first fragment of <see cref="Buffers"/> and ends at
	/// <see cref="WriteOffset"/> in the last fragment (an offset inside that fragment, 0 to
	/// <see cref="InternalFragmentBufferSize"/>). Every fragment between them is full.
	/// </remarks>
	public class DynamicBuffer : IDisposable
	{
		private readonly IServiceMemoryManager _memoryManager;

		/// <summary>Create a new, empty buffer whose fragments come from the given memory manager.</summary>
		/// <param name="memoryManager">The memory manager that supplies and takes back the fragments.</param>
		/// <param name="configuration">The memory configuration; its DynamicBufferFragmentSize is the fragment size.</param>
		public DynamicBuffer(IServiceMemoryManager memoryManager, IMemoryManagerConfiguration configuration)
		{
			this._memoryManager = memoryManager;
			this.InternalFragmentBufferSize = configuration.DynamicBufferFragmentSize;
			this.Buffers = new List<byte[]>();
		}

		/// <summary>The fragments holding the data, oldest first.</summary>
		internal List<byte[]> Buffers { get; private set; }

		/// <summary>The number of bytes of each fragment that are used.</summary>
		internal int InternalFragmentBufferSize { get; private set; }

		/// <summary>The number of already removed bytes at the start of the first fragment.</summary>
		internal int ReadOffset { get; private set; }

		/// <summary>The number of bytes written into the last fragment (an offset inside that fragment).</summary>
		internal int WriteOffset { get; private set; }

		/// <summary>The number of bytes held, as the enumerators count them; the same as <see cref="Count"/>.</summary>
		internal int RealCount
		{
			get { return this.Count; }
		}

		/// <summary>The number of bytes held.</summary>
		public int Count { get; private set; }

		/// <summary>Gets the byte at the given position (0 is the oldest byte held).</summary>
		/// <param name="index">The position, from 0 to Count - 1.</param>
		public byte this[int index]
		{
			get
			{
				if (index < 0 || index >= this.Count)
					throw new ArgumentOutOfRangeException(nameof(index));
				int idx = index + this.ReadOffset;
				return this.Buffers[idx / this.InternalFragmentBufferSize][idx % this.InternalFragmentBufferSize];
			}
		}

		/// <summary>Appends all bytes of the given array.</summary>
		/// <param name="data">The bytes to append.</param>
		public void Add(byte[] data)
		{
			this.Add(data, 0, data.Length);
		}

		/// <summary>Appends a range of the given array.</summary>
		/// <param name="data">The array holding the bytes to append.</param>
		/// <param name="offset">The position of the first byte to append in <paramref name="data"/>.</param>
		/// <param name="count">The number of bytes to append.</param>
		public void Add(byte[] data, int offset, int count)
		{
			if (offset < 0 || count < 0 || offset + count > data.Length)
				throw new ArgumentOutOfRangeException(nameof(count));

			while (count > 0)
			{
				if (this.Buffers.Count == 0 || this.WriteOffset == this.InternalFragmentBufferSize)
				{
					this.Buffers.Add(this._memoryManager.TakeBuffer(this.InternalFragmentBufferSize));
					this.WriteOffset = 0;
				}

				int length = Math.Min(count, this.InternalFragmentBufferSize - this.WriteOffset);
				Buffer.BlockCopy(data, offset, this.Buffers[this.Buffers.Count - 1], this.WriteOffset, length);
				this.WriteOffset += length;
				this.Count += length;
				offset += length;
				count -= length;
			}
		}

		/// <summary>Copies bytes from the front of the buffer into an array and removes them from the buffer.</summary>
		/// <param name="target">The array to copy into.</param>
		/// <param name="offset">The position in <paramref name="target"/> of the first byte copied.</param>
		/// <param name="count">The number of bytes to take; cut to Count when more.</param>
		/// <returns>The number of bytes copied and removed.</returns>
		public int Remove(byte[] target, int offset, int count)
		{
			if (offset < 0 || count < 0 || offset + Math.Min(count, this.Count) > target.Length)
				throw new ArgumentOutOfRangeException(nameof(count));

			int done = 0;
			foreach (DynamicBufferReadEnumArgs e in new DynamicBufferReadEnumerator(this, 0, ref count))
			{
				Buffer.BlockCopy(this.Buffers[e.SourceBufferIndex], e.SourceBufferOffset, target, offset + done, e.Length);
				done += e.Length;
			}

			return this.Remove(done);
		}

		/// <summary>Removes bytes from the front of the buffer and hands emptied fragments back to the memory manager.</summary>
		/// <param name="count">The number of bytes to remove; cut to Count when more.</param>
		/// <returns>The number of bytes removed.</returns>
		public int Remove(int count)
		{
			count = Math.Max(0, Math.Min(count, this.Count));
			this.Count -= count;
			this.ReadOffset += count;

			if (this.Count == 0)
			{
				// Keep nothing, so the next Add starts a fresh fragment at offset 0.
				this.ReleaseFragments();
				return count;
			}

			while (this.ReadOffset >= this.InternalFragmentBufferSize)
			{
				this._memoryManager.ReturnBuffer(this.Buffers[0]);
				this.Buffers.RemoveAt(0);
				this.ReadOffset -= this.InternalFragmentBufferSize;
			}

			return count;
		}

		/// <summary>Finds the first occurrence of a byte sequence.</summary>
		/// <param name="sequence">The bytes to look for (not empty).</param>
		/// <param name="startIndex">The position where the search starts.</param>
		/// <param name="count">How many positions from <paramref name="startIndex"/> on may start a match; 0 or less searches to the end.</param>
		/// <returns>The position of the first byte of the match, or -1.</returns>
		public int IndexOf(byte[] sequence, int startIndex, int count)
		{
			int last = this.Count - sequence.Length;
			if (count > 0)
				last = Math.Min(last, startIndex + count - 1);

			for (int i = Math.Max(0, startIndex); i <= last; i++)
			{
				int k = 0;
				while (k < sequence.Length && this[i + k] == sequence[k])
					k++;
				if (k == sequence.Length)
					return i;
			}

			return -1;
		}

		/// <summary>
		/// Finds the first occurrence of a byte sequence, resuming where the previous unsuccessful
		/// search of the same caller stopped, so bytes that arrive in pieces are not searched twice.
		/// </summary>
		/// <param name="lastSearchIndex">Where to start (a value past the data restarts at 0). When nothing is found it is set to the first position a later match can start at; the caller sets it to 0 after it removes bytes.</param>
		/// <param name="remainingByteCount">Set to null: the number of bytes still to come before the sequence cannot be known, so the caller uses its normal receive size.</param>
		/// <param name="sslStarted">Whether the connection runs TLS. The buffer then holds the decrypted bytes, so the search is the same.</param>
		/// <param name="sequence">The bytes to look for (not empty).</param>
		/// <returns>The position of the first byte of the match, or -1.</returns>
		public int IndexOf(ref int lastSearchIndex, ref int? remainingByteCount, bool sslStarted, byte[] sequence)
		{
			remainingByteCount = null;
			if (lastSearchIndex > this.Count)
				lastSearchIndex = 0;

			int index = this.IndexOf(sequence, lastSearchIndex, 0);
			if (index < 0)
				lastSearchIndex = Math.Max(lastSearchIndex, this.Count - sequence.Length + 1);

			return index;
		}

		/// <summary>Empties the buffer and hands all fragments back to the memory manager.</summary>
		public void Dispose()
		{
			this.Count = 0;
			this.ReleaseFragments();
		}

		private void ReleaseFragments()
		{
			foreach (byte[] fragment in this.Buffers)
				this._memoryManager.ReturnBuffer(fragment);
			this.Buffers.Clear();
			this.ReadOffset = 0;
			this.WriteOffset = 0;
		}
	}
}

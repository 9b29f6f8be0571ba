using System;
using System.Collections;
using System.Collections.Generic;

namespace FrameworkClasses.Buffers {

	#region class DynamicBufferReadEnumerator

	/// <summary>An enumerator class which enumerates over the bytes in a dynamic buffer starting from a specified position until a specified length.</summary>
	internal class DynamicBufferReadEnumerator : IEnumerator<DynamicBufferReadEnumArgs>, IEnumerable<DynamicBufferReadEnumArgs> {

		private DynamicBuffer _buffer;
		private readonly int _fromUserIndex;
		private readonly int _length;
		private int _done;
		private DynamicBufferReadEnumArgs _current;

		/// <summary>Create a new instance of this class.</summary>
		public DynamicBufferReadEnumerator(DynamicBuffer buffer, int fromOffset, ref int length) {

			_buffer = buffer;
			_fromUserIndex = fromOffset;

			// Cut the length if needed not to exceed the buffer.
			_length = Math.Max(0, Math.Min(length, buffer.Count - fromOffset));
			length = _length;

		}
		/// <summary>Returns the element in the collection at the current position of the enumerator.</summary>
		public DynamicBufferReadEnumArgs Current {
			get { return _current; }
		}

		/// <summary>Releases all resources used by this EnumeratorObject.</summary>
		public void Dispose() {
			_buffer = null;
		}

		/// <summary>Returns the element in the collection at the current position of the enumerator.</summary>
		object IEnumerator.Current {
			get { return Current; }
		}

		/// <summary>Advances the enumerator to the next element of the collection.</summary>
		public bool MoveNext() {

			#region Check for the end of enumerating

			if (_done == _length) {
				_current = null;
				return false;
			}

			#endregion

			#region Get source position

			// ReadOffset shifts the user index to where the data really starts in the first
			// fragment.
			int idx = _fromUserIndex + _buffer.ReadOffset + _done;
			int sourceBufferIndex = idx / _buffer.InternalFragmentBufferSize;
			int sourceBufferOffset = idx % _buffer.InternalFragmentBufferSize;

			#endregion

			#region Calculate length to move in the current buffer

			// In the last fragment only bytes up to WriteOffset are valid. In the others, the run
			// ends at the end of the fragment.
			int length = Math.Max(0, Math.Min(_length - _done, sourceBufferIndex == _buffer.Buffers.Count - 1 ? _buffer.WriteOffset - sourceBufferOffset : _buffer.InternalFragmentBufferSize - sourceBufferOffset));

			#endregion

			#region End of buffers check & return

			// A zero-length run means no more valid data, so the enumeration stops without
			// reaching _length and without an error.
			if (length == 0) {
				_current = null;
				return false;
			}
			// Counting the bytes done, not the fragments, lets the next run start mid-fragment.
			_done += length;

			#endregion

			#region Create EventArgs & return

			_current = new DynamicBufferReadEnumArgs
			{
				SourceBufferIndex = sourceBufferIndex,
				SourceBufferOffset = sourceBufferOffset,
				Length = length
			};
			return true;

			#endregion

		}

		/// <summary>Sets the enumerator to its initial position, which is before the first element in the collection.</summary>
		public void Reset() {
			_current = null;
			_done = 0;
		}

		/// <summary>Return itself.</summary>
		public IEnumerator<DynamicBufferReadEnumArgs> GetEnumerator() { return this; }

		/// <summary>Return itself.</summary>
		IEnumerator IEnumerable.GetEnumerator() { return this; }

	}

	#endregion

}

using System;
using System.Collections;
using System.Collections.Generic;

namespace FrameworkClasses.Buffers {

	#region class DynamicBufferMoveUpEnumerator

	/// <summary>An enumerator class which enumerates over the bytes in a dynamic buffer after a call to the MoveUp() method.</summary>
	internal class DynamicBufferMoveUpEnumerator : IEnumerator<DynamicBufferMoveEnumArgs>, IEnumerable<DynamicBufferMoveEnumArgs> {

		private DynamicBuffer _buffer;
		private readonly int _fromUserIndex;
		private readonly int _lengthToMove;
		private readonly int _removedLength;
		private int _lengthAlreadyMoved;
		private DynamicBufferMoveEnumArgs _current;

		/// <summary>Create a new instance of this class.</summary>
		public DynamicBufferMoveUpEnumerator(DynamicBuffer buffer, int fromOffset, ref int length) {

			_buffer = buffer;
			_fromUserIndex = fromOffset;
			_removedLength = length;

			// Cut the length if needed not to exceed the buffer.
			// What shall be moved can't be more than the remaining length in the buffer after the removed data.
			length = Math.Max(0, Math.Min(length, buffer.Count - fromOffset));

			// Calculate "_lengthToMove".
			_lengthToMove = Math.Max(0, buffer.RealCount - (fromOffset + length));

		}
		/// <summary>Returns the element in the collection at the current position of the enumerator.</summary>
		public DynamicBufferMoveEnumArgs Current {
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

			int stillNeeded = _lengthToMove - _lengthAlreadyMoved;
			if (stillNeeded == 0) {
				_current = null;
				return false;
			}

			#endregion

			#region Find positions

			// Both positions are absolute: the user index plus ReadOffset, which counts the unread
			// bytes at the start of the first fragment. The position named target sits
			// _removedLength bytes past the one named source, and both advance together by the
			// bytes already handled.
			int idxTarget = _fromUserIndex + _buffer.ReadOffset + _removedLength + _lengthAlreadyMoved;
			int idxSource = _fromUserIndex + _buffer.ReadOffset + _lengthAlreadyMoved;
			// Divide and remainder turn an absolute position into a fragment and an offset. For
			// example, with 4096-byte fragments, position 5000 is fragment 1, offset 904.
			int targetBufferIndex = idxTarget / _buffer.InternalFragmentBufferSize;
			int targetBufferOffset = idxTarget % _buffer.InternalFragmentBufferSize;
			int sourceBufferIndex = idxSource / _buffer.InternalFragmentBufferSize;
			int sourceBufferOffset = idxSource % _buffer.InternalFragmentBufferSize;

			// In the last fragment only bytes below WriteOffset hold data; any other fragment is
			// full to its end. Clamping at zero keeps a negative difference from producing a
			// negative step.
			int lenEndOfTarget = Math.Max(0, Math.Min(stillNeeded, targetBufferIndex == _buffer.Buffers.Count - 1 ? _buffer.WriteOffset - targetBufferOffset : _buffer.InternalFragmentBufferSize - targetBufferOffset));
			// When both positions share a fragment, the step stops at the other position so the
			// two ranges never overlap. Otherwise it stops at the end of the source fragment.
			int lenEndOfSource = Math.Max(0, Math.Min(stillNeeded, sourceBufferIndex == targetBufferIndex ? targetBufferOffset - sourceBufferOffset : _buffer.InternalFragmentBufferSize - sourceBufferOffset));
			// Each step is the largest run that crosses no fragment boundary on either side.
			int length = Math.Min(lenEndOfTarget, lenEndOfSource);

			#endregion

			#region End of buffers check & return

			// A zero-length step while bytes remain means the data ended before the computed move
			// length, which is reported as an error rather than a silent stop.
			if (length == 0) {
				if (_lengthAlreadyMoved < _lengthToMove)
					throw new InvalidOperationException();
				_current = null;
				return false;
			}
			// The counter advances before the step is published, so the next MoveNext starts right
			// after this chunk.
			_lengthAlreadyMoved += length;

			#endregion

			#region Create EventArgs & return

			_current = new DynamicBufferMoveEnumArgs
			{
				SourceBufferIndex = idxTarget / _buffer.InternalFragmentBufferSize,
				SourceBufferOffset = idxTarget % _buffer.InternalFragmentBufferSize,
				TargetBufferIndex = idxSource / _buffer.InternalFragmentBufferSize,
				TargetBufferOffset = idxSource % _buffer.InternalFragmentBufferSize,
				Length = length
			};
			return true;

			#endregion

		}

		/// <summary>Sets the enumerator to its initial position, which is before the first element in the collection.</summary>
		public void Reset() {
			// Reset reuses the same instance because GetEnumerator returns this, so only one
			// enumeration can run at a time.
			_current = null;
			_lengthAlreadyMoved = 0;
		}

		/// <summary>Return itself.</summary>
		public IEnumerator<DynamicBufferMoveEnumArgs> GetEnumerator() { return this; }

		/// <summary>Return itself.</summary>
		IEnumerator IEnumerable.GetEnumerator() { return this; }

	}

	#endregion

}

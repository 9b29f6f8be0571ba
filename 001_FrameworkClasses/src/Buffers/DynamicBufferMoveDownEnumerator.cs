using System;
using System.Collections;
using System.Collections.Generic;

namespace FrameworkClasses.Buffers {
	/// <summary>An enumerator class which enumerates over the bytes in a dynamic buffer after a call to the MoveDown() method.</summary>
	internal class DynamicBufferMoveDownEnumerator : IEnumerator<DynamicBufferMoveEnumArgs>, IEnumerable<DynamicBufferMoveEnumArgs> {

		private DynamicBuffer _buffer;
		private readonly int _fromUserIndex;
		private readonly int _fromBufferIndex;
		private readonly int _lengthToInsert;
		private readonly int _lengthToMove;
		private int _lengthAlreadyMoved;
		private DynamicBufferMoveEnumArgs _current;

		/// <summary>Create a new instance of this class.</summary>
		public DynamicBufferMoveDownEnumerator(DynamicBuffer buffer, int fromOffset, int length) {

			_buffer = buffer;
			_fromUserIndex = fromOffset;
			_lengthToInsert = length;

			// Calculate "_lengthToMove".
			_lengthToMove = Math.Max(0, buffer.RealCount - fromOffset);

			// If there is not enough allocated room to make the move, throw an exception.
			if (_buffer.RealCount + length > _buffer.Buffers.Count * _buffer.InternalFragmentBufferSize)
				throw new InvalidOperationException();

			// Calculate "_fromBufferIndex".
			_fromBufferIndex = (fromOffset + _buffer.ReadOffset) / buffer.InternalFragmentBufferSize;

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

			#region Make last change check & end of enumerating

			// A zero move length, such as an insert at the very end, yields no steps.
			if (_lengthAlreadyMoved == _lengthToMove) {
				_current = null;
				return false;
			}

			#endregion

			#region Find positions

			int stillNeeded = _lengthToMove - _lengthAlreadyMoved;
			// The copy runs backwards from the last byte so that no source byte is overwritten
			// before it is copied. Both positions point at the last byte still to move, not one
			// past it. The data ends at ReadOffset + RealCount (WriteOffset is an offset inside the
			// last fragment, see DynamicBuffer).
			int dataEnd = _buffer.ReadOffset + _buffer.RealCount;
			int idxTarget = dataEnd + _lengthToInsert - _lengthAlreadyMoved - 1;
			int targetBufferIndex = idxTarget / _buffer.InternalFragmentBufferSize;
			int targetBufferOffset = idxTarget % _buffer.InternalFragmentBufferSize;
			int idxSource = dataEnd - _lengthAlreadyMoved - 1;
			int sourceBufferIndex = idxSource / _buffer.InternalFragmentBufferSize;
			int sourceBufferOffset = idxSource % _buffer.InternalFragmentBufferSize;

			#endregion

			int length;

			#region Different buffers

			// Different fragments cannot overlap, so a whole run can be copied at once. Within one
			// fragment the run has to be split.
			if (sourceBufferIndex != targetBufferIndex)
				MoveNext_DifferentBuffers(stillNeeded, ref idxTarget, ref targetBufferIndex, ref targetBufferOffset, ref idxSource, ref sourceBufferIndex, ref sourceBufferOffset, out length);

			#endregion

			#region Same buffers

			else
				MoveNext_SameBuffers(stillNeeded, ref idxTarget, ref targetBufferIndex, ref targetBufferOffset, ref idxSource, ref sourceBufferIndex, ref sourceBufferOffset, out length);

			#endregion

			#region End of buffers check & return

			// Stops early when a step computes to zero or less. If bytes are still owed, that is
			// an error.
			if (length <= 0) {
				if (_lengthAlreadyMoved < _lengthToMove)
					throw new InvalidOperationException();
				_current = null;
				return false;
			}
			_lengthAlreadyMoved += length;

			#endregion

			#region Create EventArgs & return

			// Positions were shifted back to the first byte of the run, so the arguments describe
			// a forward block copy.
			_current = new DynamicBufferMoveEnumArgs
			{
				SourceBufferIndex = idxSource / _buffer.InternalFragmentBufferSize,
				SourceBufferOffset = idxSource % _buffer.InternalFragmentBufferSize,
				TargetBufferIndex = idxTarget / _buffer.InternalFragmentBufferSize,
				TargetBufferOffset = idxTarget % _buffer.InternalFragmentBufferSize,
				Length = length
			};
			return true;

			#endregion

		}

		private void MoveNext_DifferentBuffers(int stillNeeded, ref int idxTarget, ref int targetBufferIndex, ref int targetBufferOffset, ref int idxSource, ref int sourceBufferIndex, ref int sourceBufferOffset, out int length) {

			// The target run goes back to the start of its fragment at most, and never below the
			// shifted insertion point.
			idxTarget = Math.Max(_fromUserIndex + _buffer.ReadOffset + _lengthToInsert, idxTarget - Math.Min(stillNeeded - 1, targetBufferOffset));
			int normalizedTargetOffset = idxTarget % _buffer.InternalFragmentBufferSize;
			// The run ends at the current target offset, so its length is end minus start plus
			// one. For example, from offset 10 back to 3 gives 8 bytes.
			int lenEndOfTarget = Math.Max(0, Math.Min(stillNeeded, targetBufferOffset - normalizedTargetOffset + 1));

			// The source run goes back to the start of its fragment at most, and never below the
			// insertion point itself.
			idxSource = Math.Max(_fromUserIndex + _buffer.ReadOffset, idxSource - Math.Min(stillNeeded - 1, sourceBufferOffset));
			int normalizedSourceOffset = idxSource % _buffer.InternalFragmentBufferSize;
			int lenEndOfSource = Math.Max(0, Math.Min(stillNeeded, sourceBufferOffset - normalizedSourceOffset + 1));

			// The step is limited by whichever run is shorter. The indexes are then rewound to
			// that run's first byte.
			length = Math.Min(lenEndOfSource, lenEndOfTarget);

			idxTarget = targetBufferIndex * _buffer.InternalFragmentBufferSize + targetBufferOffset - (length - 1);
			targetBufferIndex = idxTarget / _buffer.InternalFragmentBufferSize;
			targetBufferOffset = idxTarget % _buffer.InternalFragmentBufferSize;

			idxSource = sourceBufferIndex * _buffer.InternalFragmentBufferSize + sourceBufferOffset - (length - 1);
			sourceBufferIndex = idxSource / _buffer.InternalFragmentBufferSize;
			sourceBufferOffset = idxSource % _buffer.InternalFragmentBufferSize;

		}
		private void MoveNext_SameBuffers(int stillNeeded, ref int idxTarget, ref int targetBufferIndex, ref int targetBufferOffset, ref int idxSource, ref int sourceBufferIndex, ref int sourceBufferOffset, out int length) {

			// In the fragment holding the insertion point the source starts at its offset. In
			// later fragments it starts at zero.
			int normalizedSourceOffset = targetBufferIndex == _fromBufferIndex ? (_fromUserIndex + _buffer.ReadOffset) % _buffer.InternalFragmentBufferSize : 0;
			int lenEndOfTarget = targetBufferOffset;
			int lenEndOfSource = Math.Min(stillNeeded, lenEndOfTarget - normalizedSourceOffset + 1);
			// A single byte cannot overlap itself, so it is moved alone.
			if (lenEndOfSource == 1) {
				length = 1;
				return;
			}

			// Halving keeps the source and target ranges of one step apart within the same
			// fragment. This relies on the gap between them being at least half the span.
			length = lenEndOfSource / 2;

			idxTarget = idxTarget - (length - 1);
			targetBufferIndex = idxTarget / _buffer.InternalFragmentBufferSize;
			targetBufferOffset = idxTarget % _buffer.InternalFragmentBufferSize;

			idxSource = idxSource - (length - 1);
			sourceBufferIndex = idxSource / _buffer.InternalFragmentBufferSize;
			sourceBufferOffset = idxSource % _buffer.InternalFragmentBufferSize;

		}

		/// <summary>Sets the enumerator to its initial position, which is before the first element in the collection.</summary>
		public void Reset() {
			_current = null;
			_lengthAlreadyMoved = 0;
		}

		/// <summary>Return itself.</summary>
		public IEnumerator<DynamicBufferMoveEnumArgs> GetEnumerator() { return this; }

		/// <summary>Return itself.</summary>
		IEnumerator IEnumerable.GetEnumerator() { return this; }

	}
}

using System;
using System.Collections;
using System.Collections.Generic;

namespace FrameworkClasses.Buffers
{
	/// <summary>An enumerator class which enumerates over two the dynamic bufferes together, from their beggining, until a specified maximum length.</summary>
	internal class DynamicBufferDoubleReadEnumerator : IEnumerator<DynamicBufferDoubleReadEnumArgs>, IEnumerable<DynamicBufferDoubleReadEnumArgs>
	{

		private DynamicBuffer _buffer1;
		private DynamicBuffer _buffer2;
		private readonly int _fromUserIndex1;
		private readonly int _fromUserIndex2;
		private readonly int _length;
		private int _done;
		private DynamicBufferDoubleReadEnumArgs _current;

		/// <summary>Create a new instance of this class.</summary>
		public DynamicBufferDoubleReadEnumerator(DynamicBuffer buffer1, int fromOffset1, DynamicBuffer buffer2, int fromOffset2, ref int length)
		{

			_buffer1 = buffer1;
			_buffer2 = buffer2;
			_fromUserIndex1 = fromOffset1;
			_fromUserIndex2 = fromOffset2;

			// Cut the length if needed not to exceed the buffer.
			_length = Math.Max(0, Math.Min(length, Math.Min(buffer1.Count - fromOffset1, buffer2.Count - fromOffset2)));
			length = _length;

		}
		/// <summary>Returns the element in the collection at the current position of the enumerator.</summary>
		public DynamicBufferDoubleReadEnumArgs Current
		{
			get { return _current; }
		}

		/// <summary>Releases all resources used by this EnumeratorObject.</summary>
		public void Dispose()
		{
			_buffer1 = null;
			_buffer2 = null;
		}

		/// <summary>Returns the element in the collection at the current position of the enumerator.</summary>
		object IEnumerator.Current
		{
			get { return Current; }
		}

		/// <summary>Advances the enumerator to the next element of the collection.</summary>
		public bool MoveNext()
		{

			#region Check for the end of enumerating

			if (_done == _length)
			{
				_current = null;
				return false;
			}

			#endregion

			#region Analyze the position of the first buffer

			// Both buffers advance by the same _done count, though each adds its own ReadOffset
			// and fragment size.
			int idx1 = _fromUserIndex1 + _buffer1.ReadOffset + _done;
			int buffer1Index = idx1 / _buffer1.InternalFragmentBufferSize;
			int buffer1Offset = idx1 % _buffer1.InternalFragmentBufferSize;
			int lengthInBuffer1 = Math.Max(0, Math.Min(_length - _done, buffer1Index == _buffer1.Buffers.Count - 1 ? _buffer1.WriteOffset - buffer1Offset : _buffer1.InternalFragmentBufferSize - buffer1Offset));

			#endregion

			#region Analyze the position of the second buffer

			int idx2 = _fromUserIndex2 + _buffer2.ReadOffset + _done;
			int buffer2Index = idx2 / _buffer2.InternalFragmentBufferSize;
			int buffer2Offset = idx2 % _buffer2.InternalFragmentBufferSize;
			int lengthInBuffer2 = Math.Max(0, Math.Min(_length - _done, buffer2Index == _buffer2.Buffers.Count - 1 ? _buffer2.WriteOffset - buffer2Offset : _buffer2.InternalFragmentBufferSize - buffer2Offset));

			#endregion

			#region Analyze the combined length

			// Each step ends at whichever buffer reaches a fragment boundary first. For example,
			// 100 bytes left in buffer 1's fragment and 30 in buffer 2's gives a step of 30.
			int length = Math.Min(lengthInBuffer1, lengthInBuffer2);

			#endregion

			#region End of buffers check & return

			// If either buffer runs out of valid data the enumeration stops early without an
			// error.
			if (length == 0)
			{
				_current = null;
				return false;
			}
			_done += length;

			#endregion

			#region Create EventArgs & return

			_current = new DynamicBufferDoubleReadEnumArgs
			{
				Buffer1Index = buffer1Index,
				Buffer1Offset = buffer1Offset,
				Buffer2Index = buffer2Index,
				Buffer2Offset = buffer2Offset,
				Length = length
			};
			return true;

			#endregion

		}

		/// <summary>Sets the enumerator to its initial position, which is before the first element in the collection.</summary>
		public void Reset()
		{
			_current = null;
			_done = 0;
		}

		/// <summary>Return itself.</summary>
		public IEnumerator<DynamicBufferDoubleReadEnumArgs> GetEnumerator() { return this; }

		/// <summary>Return itself.</summary>
		IEnumerator IEnumerable.GetEnumerator() { return this; }

	}

}

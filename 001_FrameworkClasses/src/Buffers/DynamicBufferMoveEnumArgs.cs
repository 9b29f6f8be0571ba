namespace FrameworkClasses.Buffers
{
	/// <summary>The enumerator arguments of the dynamic buffer methods that move bytes within it and need to enumerate over those bytes.</summary>
	internal class DynamicBufferMoveEnumArgs
	{
		/// <summary>Tne index of the buffer we are moving from.  This is the buffer that still contains the bytes to move.</summary>
		public int SourceBufferIndex;

		/// <summary>The offset in the buffer we are moving from.  This is the buffer that still contains the bytes to move.</summary>
		public int SourceBufferOffset;

		/// <summary>Tne index of the buffer we are moving to.  This is the buffer that is going to contain the bytes after the move.</summary>
		public int TargetBufferIndex;

		/// <summary>The offset in the buffer we are moving to.  This is the buffer that is going to contain the bytes after the move.</summary>
		public int TargetBufferOffset;

		/// <summary>The number of consecutive bytes we are moving.</summary>
		public int Length;
	}
}

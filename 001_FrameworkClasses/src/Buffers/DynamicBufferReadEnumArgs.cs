namespace FrameworkClasses.Buffers {
	/// <summary>The enumerator arguments passed by the enumerator of the "DynamicBuffer" class.</summary>
	internal class DynamicBufferReadEnumArgs {

#pragma warning disable 1591
		/// <summary>
		/// Index of the fragment to read from.
		/// </summary>
		public int SourceBufferIndex;
		/// <summary>
		/// Offset inside that fragment where the run starts.
		/// </summary>
		public int SourceBufferOffset;
		/// <summary>
		/// Number of bytes in the run. It never crosses a fragment boundary.
		/// </summary>
		public int Length;
#pragma warning restore 1591

	}
}

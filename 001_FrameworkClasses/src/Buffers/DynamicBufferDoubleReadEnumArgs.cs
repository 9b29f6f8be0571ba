namespace FrameworkClasses.Buffers {
	/// <summary>The enumerator arguments passed by the double enumerator of the "DynamicBuffer" class.</summary>
	internal class DynamicBufferDoubleReadEnumArgs {

#pragma warning disable 1591
		/// <summary>
		/// Each index and offset pair is a position in its own buffer. The two buffers may use
		/// different fragment sizes.
		/// </summary>
		public int Buffer1Index;
		public int Buffer1Offset;
		public int Buffer2Index;
		public int Buffer2Offset;
		/// <summary>
		/// Length of the run that stays within one fragment in both buffers.
		/// </summary>
		public int Length;
#pragma warning restore 1591

	}
}

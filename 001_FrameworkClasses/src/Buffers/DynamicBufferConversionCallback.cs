namespace FrameworkClasses.Buffers {
	#region delegate type definition

	/// <summary>A callback which is invoked for conversion between a "DynamicBuffer" object and a byte array.</summary>
	/// <param name="conversionBuffer">The byte arrua on which to work (copy from or to).</param>
	/// <param name="index0ByteBatchOffset">Position of the first byte relative to the beginning of the batch.  So if the batch (the sequence of bytes in the minimal number of buffers) begins at offset 895 in this dynamic buffer and the first byte (of this portion of the batch) is at offset 1056 in this buffer, that is a value of 161.</param>
		/// <param name="startPositionOffset">Position of the first byte relative to the beginning of the dynamic buffer.  So if the first byte (of this portion of the batch) is at offset 1056 in this buffer, that is a value of 1056.  If the current buffer is the second one, and the batch is at offset 895 in the buffer, this number is 4096+1056.</param>
	/// <param name="length">Length of the data to move between this dynamic buffer and the given conversion buffer.</param>
	public delegate void DynamicBufferConversionCallback(byte[] conversionBuffer, int index0ByteBatchOffset, int startPositionOffset, int length);

	#endregion

}

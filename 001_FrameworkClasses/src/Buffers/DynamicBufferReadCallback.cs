namespace FrameworkClasses.Buffers
{
	#region delegate type definition

	/// <summary>A callback which is invoked for reading bytes from inside a DynamicBuffer object.</summary>
	/// <param name="e">The enumerator arguments of the "DynamicBuffer" class.</param>
	internal delegate void ReadCallback(DynamicBufferReadEnumArgs e);

	#endregion

}

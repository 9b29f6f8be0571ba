namespace FrameworkClasses.Buffers
{
	#region delegate type definition

	/// <summary>A callback which is invoked for moving the contents of a "DynamicBuffer" object.</summary>
	/// <param name="e">The enumerator arguments of the dynamic buffer methods that move bytes within it and need to enumerate over those bytes.</param>
	internal delegate void MoveCallback(DynamicBufferMoveEnumArgs e);

	#endregion

}

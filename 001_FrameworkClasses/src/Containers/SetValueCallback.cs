namespace FrameworkClasses.Containers {
	/// <summary>A callback which is used to set the value of a given key.</summary>
	/// <param name="key">The key.</param>
	/// <param name="value">The value to set.</param>
	public delegate void SetValueCallback<in TKey, in TValue>(TKey key, TValue value);
}

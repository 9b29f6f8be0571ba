namespace FrameworkClasses.Containers {
	/// <summary>A callback which is used to replace the default object returned when TryGetValue() couldn't find an existing item.</summary>
	/// <param name="key">The key that was given to TryGetValue().</param>
	/// <returns>The value to return instead of the value that TryGetValue() could not find.</returns>
	public delegate TValue GetValueCallback<in TKey, out TValue>(TKey key);
}

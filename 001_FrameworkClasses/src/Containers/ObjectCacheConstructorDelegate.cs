namespace FrameworkClasses.Containers {
	/// <summary>Callback on how to create a new instance of a cached object.</summary>
	/// <returns>The newly created object.</returns>
	public delegate object ObjectCacheConstructorDelegate();
}

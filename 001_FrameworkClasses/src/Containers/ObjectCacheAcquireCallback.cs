namespace FrameworkClasses.Containers {
	/// <summary>Callback which is invoked before a cached object is returned to the caller.</summary>
	/// <param name="cachedObject">The cached object.</param>
	public delegate void ObjectCacheAcquireCallback<in T>(T cachedObject);
}

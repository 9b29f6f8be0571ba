namespace FrameworkClasses.Helpers
{
	/// <summary>Describes the method which is called when the fetched data is ready.</summary>
	/// <param name="Stream">The stream holding the fetched data.</param>
	public delegate void FetchHelperFillStreamDelegate(System.IO.Stream Stream);
}

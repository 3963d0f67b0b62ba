namespace TELTATRO.LingoProjectKit
{
	public enum BundleType
	{
		XlfBundle,
		LingoBundle
	}
}

/// <summary>
/// Holds three process-wide on/off flags in static fields, each read and written directly through
/// its own property with no extra checks.
/// </summary>
internal static class FeatureSettings
{
	internal static bool FirstSetting
	{
		get
		{
			return firstSetting;
		}
		set
		{
			firstSetting = value;
		}
	}
	internal static bool SecondSetting
	{
		get
		{
			return secondSetting;
		}
		set
		{
			secondSetting = value;
		}
	}
	public static bool ThirdSetting
	{
		get
		{
			return thirdSetting;
		}
		set
		{
			thirdSetting = value;
		}
	}

	/// <summary>
	/// Static bool fields start as false, so every setting stays off until something assigns it.
	/// </summary>
	private static bool firstSetting;
	private static bool secondSetting;
	private static bool thirdSetting;
}

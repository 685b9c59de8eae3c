/*
 * Holds application-wide values as mutable static fields: file extensions and formats, folder
 * paths, license names, menu icons, status texts and product details. Fields without an
 * initializer start null, or 0.0 for the tolerance, until other code assigns them. Only the
 * experimental flag, the survey file name and the file format version get values here.
 */
using System;
using System.Reflection;

namespace Gaea
{
	internal static class Constants
	{
		internal static String  LogException;

		/// <summary>
		/// Not readonly, so any code in the assembly can turn experimental features on at run time.
		/// </summary>
		internal static bool AllowExperimentalFeatures = false;

		internal static String FileTimeFormat;
		internal static String DateFormat;
		internal static String TimeFormat;
		internal static String ViewportEXE;

		internal static String DefaultPreset;

	internal  static Double RepeatTolerance;
	
	internal static String FileExtensionAutoSaveReason;

	/// <summary>
	/// Groups the title, expander and status texts; like the outer strings, they start null.
	/// </summary>
	internal static class Msg
	{
		internal static String TitleGeneric;
		internal static String ExpanderButtonText;
		internal static String StatusCreatingUI;
		internal static String StatusHostingViewports;
		internal static String StatusAlmostDone;
		internal static String StatusIdle;
	}
		internal static String  FileExtension;
	internal static String  FileExtensionProtected;
	internal static String  FileExtensionGraphlet;
	internal static String  FileExtensionResource;
	internal static String DefaultSceneFile;
	internal static String SettingsFolder;

		internal static String DisplaySeparator;
		internal static String MenuIconNodeCreate;
		internal static String MenuIconNodeDisconnect;
		internal static String MenuIconPortalConnect;
		internal static String MenuIconPortalConvert;
		internal static String MenuIconPortalRevert;
		internal static String CannotTileIcon;

		internal static String CompanyName;
		internal static String RegistryVersion;
		internal static String AppTitle;
		internal static String CommChannel;

		internal static String Email;
		internal static String LicenseIndie;
		internal static String LicenseProfessional;
		internal static String LicenseEnterprise;
		internal static String LicenseCommunity;
		internal static String LicenseUltra;
		internal static String LicenseSlave;
		internal static String DataPath;
		internal static String PathCache;
		internal static String PathDocs;
		internal static String PathPlugins;
		internal static String PathImages;
		internal static String PathLogs;
		internal static String PathFragments;
		internal static String PathResources;
		internal static String PathScreenshots;
		internal static String PathAnimations;
		internal static String PathObjImport;
		internal static String PathStack;
		internal static String PathUpdate;
		internal static String PathPresets;
		internal static String PathProjects;
		internal static String PathAutosave;
		internal static String PathSettings;
		internal static String PathThumbs;

		/// <summary>
		/// This is the only public member, and one of the few given a value in place.
		/// </summary>
		public static String SurveyFile = "hwsurvey112020";
		
		/// <summary>
		/// Taken once at type initialization from the executing assembly, so the file format
		/// version follows the assembly's own four-part version.
		/// </summary>
		internal static Version FileFormatVersion = Assembly.GetExecutingAssembly().GetName().Version;
	}
}

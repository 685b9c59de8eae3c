/*
 * Members every options tab provides; Cancel does nothing unless overridden.
 */
namespace DalsaTec.Gaea.Dialogs.Options;

internal interface IOptionsTab
{
	internal void LoadSettings();
	internal void SaveSettings();
	internal void ResetDefaults();

	internal void Cancel()
	{
	}
}

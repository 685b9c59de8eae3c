/*
 * Options tabs load, save and reset their controls; Cancel does nothing by default.
 */
namespace DalsaTec.Gaea.Options;

using DalsaTec.Gaea.Engine;

internal interface IOptionsTab
{
	internal void LoadSettings();
	internal void SaveSettings();
	internal void ResetDefaults();

	internal void Cancel() { }
}

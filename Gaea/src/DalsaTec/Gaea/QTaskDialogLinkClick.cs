/*
 * Carries a clicked link's target, its visible text and the source tag.
 */
namespace DalsaTec.Gaea;

public sealed record QTaskDialogLinkClick(string Href, string Text, string Source);

/*
 * Pairs a chosen button id with the verification checkbox state and a result kind that defaults to
 * Custom.
 */
namespace DalsaTec.Gaea;

public sealed record QTaskDialogResult(
    string ButtonId,
    bool VerificationChecked,
    QTaskDialogButtonResult ButtonResult = QTaskDialogButtonResult.Custom);

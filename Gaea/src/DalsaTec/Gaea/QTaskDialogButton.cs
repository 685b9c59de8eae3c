/*
 * Describes a task dialog button as an immutable record and offers factory shortcuts for building
 * one. The kind factories (Normal, Primary, Secondary, Destructive, Disabled) take a caller-chosen
 * id and leave Result as Custom. The preset factories fix a lowercase id and a matching
 * QTaskDialogButtonResult. The list helpers combine presets in a fixed order and pass the same
 * optional size to each button.
 */
using System.Collections.Generic;

namespace DalsaTec.Gaea;

/// <summary>
/// Size left null means no per-button size is set. IsEnabled defaults to true, so only Disabled or
/// an explicit argument yields an inactive button. As a record, two buttons with the same field
/// values compare equal.
/// </summary>
public sealed record QTaskDialogButton(
    string Id,
    string Text,
    string? Description = null,
    QTaskDialogButtonKind Kind = QTaskDialogButtonKind.Normal,
    bool IsEnabled = true,
    QTaskDialogButtonSize? Size = null,
    string? Icon = null,
    QTaskDialogButtonResult Result = QTaskDialogButtonResult.Custom)
{
    public static QTaskDialogButton Normal(string id, string text, string? description = null, QTaskDialogButtonSize? size = null)
        => new(id, text, description, QTaskDialogButtonKind.Normal, Size: size);

    public static QTaskDialogButton Primary(string id, string text, string? description = null, QTaskDialogButtonSize? size = null)
        => new(id, text, description, QTaskDialogButtonKind.Primary, Size: size);

    public static QTaskDialogButton Secondary(string id, string text, string? description = null, QTaskDialogButtonSize? size = null)
        => new(id, text, description, QTaskDialogButtonKind.Secondary, Size: size);

    public static QTaskDialogButton Destructive(string id, string text, string? description = null, QTaskDialogButtonSize? size = null)
        => new(id, text, description, QTaskDialogButtonKind.Destructive, Size: size);

    /// <summary>
    /// Only factory that passes IsEnabled as false; it also lets the caller choose kind and result.
    /// For example, Disabled("ok", "OK", result: QTaskDialogButtonResult.OK) gives an inactive
    /// button that reports OK.
    /// </summary>
    public static QTaskDialogButton Disabled(string id, string text, string? description = null, QTaskDialogButtonKind kind = QTaskDialogButtonKind.Normal, QTaskDialogButtonSize? size = null, QTaskDialogButtonResult result = QTaskDialogButtonResult.Custom)
        => new(id, text, description, kind, false, size, Result: result);

    /// <summary>
    /// The leading underscore in the default text marks the access key, as WPF AccessText reads it,
    /// so "_OK" shows OK with O as the mnemonic. The id stays "ok" whatever text is passed.
    /// </summary>
    public static QTaskDialogButton Ok(string text = "_OK", QTaskDialogButtonKind kind = QTaskDialogButtonKind.Primary, QTaskDialogButtonSize? size = null)
        => new("ok", text, Kind: kind, Size: size, Result: QTaskDialogButtonResult.OK);

    public static QTaskDialogButton Cancel(string text = "_Cancel", QTaskDialogButtonKind kind = QTaskDialogButtonKind.Secondary, QTaskDialogButtonSize? size = null)
        => new("cancel", text, Kind: kind, Size: size, Result: QTaskDialogButtonResult.Cancel);

    public static QTaskDialogButton Yes(string text = "_Yes", QTaskDialogButtonKind kind = QTaskDialogButtonKind.Primary, QTaskDialogButtonSize? size = null)
        => new("yes", text, Kind: kind, Size: size, Result: QTaskDialogButtonResult.Yes);

    public static QTaskDialogButton No(string text = "_No", QTaskDialogButtonKind kind = QTaskDialogButtonKind.Secondary, QTaskDialogButtonSize? size = null)
        => new("no", text, Kind: kind, Size: size, Result: QTaskDialogButtonResult.No);

    public static QTaskDialogButton Retry(string text = "_Retry", QTaskDialogButtonKind kind = QTaskDialogButtonKind.Primary, QTaskDialogButtonSize? size = null)
        => new("retry", text, Kind: kind, Size: size, Result: QTaskDialogButtonResult.Retry);

    public static QTaskDialogButton Close(string text = "_Close", QTaskDialogButtonKind kind = QTaskDialogButtonKind.Secondary, QTaskDialogButtonSize? size = null)
        => new("close", text, Kind: kind, Size: size, Result: QTaskDialogButtonResult.Close);

    public static QTaskDialogButton Apply(string text = "_Apply", QTaskDialogButtonKind kind = QTaskDialogButtonKind.Primary, QTaskDialogButtonSize? size = null)
        => new("apply", text, Kind: kind, Size: size, Result: QTaskDialogButtonResult.Apply);

    public static QTaskDialogButton Save(string text = "_Save", QTaskDialogButtonKind kind = QTaskDialogButtonKind.Primary, QTaskDialogButtonSize? size = null)
        => new("save", text, Kind: kind, Size: size, Result: QTaskDialogButtonResult.Save);

    /// <summary>
    /// Discard defaults to the Destructive kind, unlike the other presets, which default to Primary
    /// or Secondary.
    /// </summary>
    public static QTaskDialogButton Discard(string text = "_Discard", QTaskDialogButtonKind kind = QTaskDialogButtonKind.Destructive, QTaskDialogButtonSize? size = null)
        => new("discard", text, Kind: kind, Size: size, Result: QTaskDialogButtonResult.Discard);

    /// <summary>
    /// Every call builds a new list and new button records, so callers can add or remove entries
    /// without affecting later calls.
    /// </summary>
    public static List<QTaskDialogButton> OkCancel(QTaskDialogButtonSize? size = null) =>
    [
        Ok(size: size),
        Cancel(size: size)
    ];

    public static List<QTaskDialogButton> YesNo(QTaskDialogButtonSize? size = null) =>
    [
        Yes(size: size),
        No(size: size)
    ];

    public static List<QTaskDialogButton> YesNoCancel(QTaskDialogButtonSize? size = null) =>
    [
        Yes(size: size),
        No(size: size),
        Cancel(size: size)
    ];

    public static List<QTaskDialogButton> RetryCancel(QTaskDialogButtonSize? size = null) =>
    [
        Retry(size: size),
        Cancel(size: size)
    ];

    /// <summary>
    /// The order is Save, Discard, Cancel, and the kinds come from each preset's default: Primary,
    /// Destructive, Secondary.
    /// </summary>
    public static List<QTaskDialogButton> SaveDiscardCancel(QTaskDialogButtonSize? size = null) =>
    [
        Save(size: size),
        Discard(size: size),
        Cancel(size: size)
    ];
}

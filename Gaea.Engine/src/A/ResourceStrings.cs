/*
 * Named strings read from the string table by offset. They are resolved once, when this type is
 * first used.
 */
namespace A;

internal sealed class ResourceStrings
{
    /// <summary>
    /// Each value is interned by StringTable.Get, so equal strings share one instance. An offset
    /// that holds a zero length yields string.Empty.
    /// </summary>
    internal static string Text1 = StringTable.Get(8544);

    internal static string Text2 = StringTable.Get(8676);

    internal static string Text3 = StringTable.Get(8745);

    internal static string Text4 = StringTable.Get(9027);

    internal static string Text5 = StringTable.Get(9058);

    internal static string Text6 = StringTable.Get(9117);

    internal static string Text7 = StringTable.Get(9188);

    internal static string Text8 = StringTable.Get(7809);

    internal static string Text9 = StringTable.Get(9201);

    internal static string Text10 = StringTable.Get(9212);

    internal static string Text11 = StringTable.Get(9275);

    internal static string Text12 = StringTable.Get(9348);

    internal static string Text13 = StringTable.Get(9357);

    internal static string Text14 = StringTable.Get(9418);
}

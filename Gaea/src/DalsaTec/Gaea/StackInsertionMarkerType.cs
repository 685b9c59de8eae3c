/// <summary>
/// What a stack's insertion marker shows: a node being rearranged inside the stack, or a node
/// being inserted into it.
/// </summary>
public enum StackInsertionMarkerType
{
    Rearrange,
    Insert
}

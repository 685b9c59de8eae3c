/*
 * Names a choice between two options; First is 0 and Second is 1.
 */
namespace A;
internal enum BinaryChoice
{
    First,
    Second,
}

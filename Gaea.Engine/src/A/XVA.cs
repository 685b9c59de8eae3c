/*
 * A YVA whose only extra state is the IsPrivate flag, fixed at construction and read by GVA to
 * check key roles.
 */
namespace A
{
    internal class XVA : YVA
    {
        private readonly bool isPrivate;

        internal XVA(
            bool isPrivate)
        {
            this.isPrivate = isPrivate;
        }

        internal bool IsPrivate => isPrivate;
    }
}

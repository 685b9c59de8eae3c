/*
 * Two array extensions: Fill writes one value into every slot, and IndexOf returns the first slot
 * whose element equals a value.
 */
namespace A
{
    public static class CurveExtensions
    {
        public static void Fill<T>(this T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++)
            {
                array.SetValue(value, i);
            }
        }

        public static int IndexOf<T>(this T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i].Equals(value))
                {
                    return i;
                }
            }
            // Reached when no element matches or the array is empty.
            return -1;
        }
    }
}

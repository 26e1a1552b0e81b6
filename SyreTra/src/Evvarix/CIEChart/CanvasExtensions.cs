/*
 * Removes every element of type T from a WPF element collection in place; the index only advances
 * past kept elements, because RemoveAt shifts the next element into the current slot.
 */
using System.Windows.Controls;

namespace Evvarix.CIEChart
{
    public static class CanvasExtensions
    {
        public static void Remove<T>(this UIElementCollection targetCollection)
        {
            var i = 0;
            while (i < targetCollection.Count)
            {
                if (targetCollection[i] is T)
                {
                    targetCollection.RemoveAt(i);
                }
                else
                    i++;
            }
        }
    }
}

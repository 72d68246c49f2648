/*
 * Adds an AddRange extension to any ICollection that appends each element of a sequence, in order,
 * through Add.
 */
using System.Collections.Generic;

namespace DeployManager.Helpers
{
    public static class CollectionExtension
    {
        public static void AddRange<T>(this ICollection<T> list, IEnumerable<T> elements)
        {
            foreach (var element in elements)
            {
                list.Add(element);
            }
        }
    }
}

using System;

namespace BRIVERIA.Galteno.Extensions
{
    public static class ArrayExtension
    {
        /// <summary>
        /// Returns a new array with head first, then each array in argument order. A null entry in
        /// arrays throws when its Length is read.
        /// </summary>
        public static T[] Concat<T>(this T[] head, params T[][] arrays)
        {
            // --- the same as system.linq ---
            int len = head.Length;
            foreach (var objs in arrays)
            {
                len += objs.Length;
            }

            var results = new T[len];
            head.CopyTo(results, 0);
            int i = head.Length;
            foreach (var objs in arrays)
            {
                objs.CopyTo(results, i);
                i += objs.Length;
            }
            return results;
        }
    }
}

/*
 * Small helpers for filling arrays, copying stacks and converting values.
 */
using System;
using System.Collections.Generic;

namespace VIPLE_Runtime
{
    public static class ExtensionsClass
    {
        public static T[] Populate<T>(this T[] array) where T : new() {
            for (var i = 0; i < array.Length; i++) {
                array[i] = new T();
            }
            return array;
        }

        public static Stack<T> CloneStack<T>(this Stack<T> originalStack) {
            // Each Stack copy enumerates top first and pushes in that order, which reverses it;
            // copying twice restores it, e.g. top-first [a,b,c] becomes [c,b,a] and then [a,b,c]
            // again. Elements are shared, not copied.
            return new Stack<T>(new Stack<T>(originalStack));
        }

        public static T ForceCast<T>(object value) {
            return (T)Convert.ChangeType(value, typeof(T));
        }
    }
}

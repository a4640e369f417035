/*
 * Let passes any value, including null, to a function and returns its result, so a value can be
 * transformed inline in an expression.
 */
using System;

namespace Brimerel.Xcalibur.Common.Models.Extensions
{
    public static class ObjectExtensions
    {
        public static TResult Let<T, TResult>(this T value, Func<T, TResult> func)
        {
            return func(value);
        }
    }
}

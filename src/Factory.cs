/*
 * Maps a requested interface to a new instance: ILogger gives a new WrapperToQBLogger on each
 * call, and any other type throws NotSupportedException.
 */
using System;
using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    /// <summary>
    /// Gives the library's implementation of an interface.
    /// </summary>
    internal static class Factory
    {
        public static T GetInstance<T>()
        {
            if (typeof(T) == typeof(ILogger))
            {
                return (T)(object)new WrapperToQBLogger();
            }

            throw new NotSupportedException("No implementation of " + typeof(T).FullName);
        }
    }
}

using System;
using System.Collections.Generic;

namespace Continua.Shared.Extensibility
{
    /// <summary>
    /// The implementations of T that the modules registered at start-up.
    /// </summary>
    public static class TypeRegistry<T>
    {
        private static readonly List<Type> RegisteredTypes = new List<Type>();

        public static void Register<TImplementation>() where TImplementation : T
        {
            lock (RegisteredTypes)
            {
                if (!RegisteredTypes.Contains(typeof(TImplementation)))
                    RegisteredTypes.Add(typeof(TImplementation));
            }
        }

        /// <summary>
        /// The registered types, in registration order.
        /// </summary>
        public static IList<Type> Types
        {
            get
            {
                lock (RegisteredTypes)
                    return RegisteredTypes.ToArray();
            }
        }
    }
}

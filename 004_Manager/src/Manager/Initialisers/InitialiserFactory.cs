using System;
using System.Linq;

namespace Manager.Initialisers
{
    public static class InitialiserFactory
    {
        /// <summary>
        /// Returns the initialiser for a given object type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The initialiser for the object type.</returns>
        public static IInitialiser GetInitialiser(Type type)
        {
            // Instantiates every exported IInitialiser class per call, so each needs a public
            // parameterless constructor; returns the first exact Type match, or null.
            return typeof(InitialiserFactory).Assembly.GetExportedTypes()
                .Where(t => t.IsClass && typeof(IInitialiser).IsAssignableFrom(t))
                .Select(t => (IInitialiser)Activator.CreateInstance(t))
                .FirstOrDefault(initialiser => initialiser.Type == type);
        }
    }
}

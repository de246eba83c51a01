using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler recognises this attribute by its name and namespace, so defining it here
    /// enables module initializers where the framework lacks it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Tests
{
    /// <summary>Keeps the tests' configuration, logs and spooler state in a folder of their own.</summary>
    internal static class TestData
    {
        /// <summary>
        /// A GUID in the folder name gives every run a fresh, empty folder.
        /// </summary>
        public static readonly string Directory = Path.Combine(Path.GetTempPath(), "printdistributor-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Initialise()
        {
            System.IO.Directory.CreateDirectory(Directory);
            // The module initializer runs before any test, so every test sees these folders.
            Environment.SetEnvironmentVariable("PRINTDISTRIBUTOR_DATA", Directory);
            Environment.SetEnvironmentVariable("WINSPOOL_DIR", Path.Combine(Directory, "spooler"));
            Environment.SetEnvironmentVariable("WINSVC_STATE_DIR", Path.Combine(Directory, "scm"));
            // Mono makes the machine's data protection key on first use. Making it here, before the test collections run side by side, keeps each from making a key of its own.
            Model.StringEncryptor.Encrypt(new byte[1]);
        }
    }
}

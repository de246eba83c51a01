/*
 * Maps a printer driver name to the default file extension for output produced with it.
 */
using System.Collections.Generic;

namespace Manager.Initialisers
{
    public static class DriverType
    {
        /// <summary>
        /// Names are matched exactly and case-sensitively with the default string comparer.
        /// </summary>
        private static readonly HashSet<string> XpsDriverNames = new HashSet<string>
        {
            "Microsoft XPS Document Writer",
            "Microsoft XPS Document Writer v4",
            "Passthrough XPS",
            "Microsoft XPS Class Driver",
            "Microsoft OpenXPS Class Driver",
            "Microsoft OpenXPS Class Driver 2",
            "Microsoft MS-XPS Class Driver 2",
            "Generic Color XPS Class Driver (A)",
            "Generic Mono XPS Class Driver (A)",
            "Microsoft enhanced Point and Print compatibility driver",
            "Microsoft Software Printer Driver",
        };

        /// <summary>
        /// The checks run in order: text-only, then the XPS set, then PDF, with ".prn" as the
        /// fallback. For example, "Microsoft XPS Document Writer v4" gives ".xps", "Microsoft Print
        /// To PDF" gives ".pdf", and null or any unknown name falls through to ".prn".
        /// </summary>
        public static string GetDefaultFileExtension(string driverName)
        {
            if (driverName == "Generic / Text Only")
                return ".txt";

            if (driverName != null && XpsDriverNames.Contains(driverName))
                return ".xps";

            if (driverName == @"Microsoft Print To PDF")
                return ".pdf";

            return ".prn";
        }
    }
}

using System;
using System.IO;

namespace ContextService
{
    /// <summary>
    /// Module contains prefix context values that cannot be changed during runtime.
    /// </summary>
    internal static class FeaturesReadOnly
    {
        /// <summary>
        /// Directory where media files are located under.
        /// </summary>
        public static readonly String MediaDirPath;

        /// <summary>
        /// Runs once before first use, so the path is fixed for the life of the process even if
        /// settings change.
        /// </summary>
        static FeaturesReadOnly()
        {
            // Built from the root of the system directory, e.g. "C:\" then a separator, so the
            // result carries a doubled separator and a trailing one for appending file names.
            MediaDirPath =
                Path.GetPathRoot(Environment.SystemDirectory) +
                Path.DirectorySeparatorChar + "Windows" +
                Path.DirectorySeparatorChar + "media" +
                Path.DirectorySeparatorChar;
        }
    }
}

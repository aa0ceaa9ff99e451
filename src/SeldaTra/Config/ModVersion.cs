/*
 * Version rules shared by the mods. A client with any patch release of the same minor version
 * may join, so the minimum required version is the current one with the patch number set to 0.
 */
using System;

namespace SeldaTra.Config
{
    internal static class ModVersion
    {
        public static string SameMinorMinimum(string version)
        {
            var parsed = new Version(version);
            return new Version(parsed.Major, parsed.Minor, 0).ToString();
        }
    }
}

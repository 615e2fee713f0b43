/*
 * Derives an assembly's name with its version cut down to major and minor only.
 */
using System;
using System.Reflection;

namespace Elderen.Reflection;

public static class AssemblyExtensions
{
    public static AssemblyName GenerateMajorMinorVersion(this Assembly ass)
    {
        AssemblyName assName = new AssemblyName(ass.FullName);

        assName.Version = new Version(assName.Version.Major, assName.Version.Minor, 0, 0);

        return assName;
    }
}

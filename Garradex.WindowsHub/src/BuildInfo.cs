/*
 * Gives the assembly's informational version; a missing attribute throws.
 */
using System.Reflection;

namespace Garradex.WindowsHub;
internal static class BuildInfo{
 public static string Value=>typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
}

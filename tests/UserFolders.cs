using System.Runtime.CompilerServices;

namespace BellaRo.Tests;

/// <summary>
/// Points the user folders at a temp folder for the whole test run, before any app class reads
/// them (the 7 Days to Die classes keep their folders in static fields), and removes it at exit.
/// On Linux LocalApplicationData follows XDG_DATA_HOME and ApplicationData XDG_CONFIG_HOME.
/// </summary>
static class UserFolders
{
    internal static readonly string Root = Directory.CreateTempSubdirectory("bellaro-home-").FullName;

    [ModuleInitializer]
    internal static void Redirect()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        // The folders are taken now, so no test that redirects them for a moment can move them.
        foreach (var type in new[] { typeof(SevenDaysInventory), typeof(SevenDaysModifiers), typeof(ResourceStacks), typeof(TrialEffects) })
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
    }
}

/// <summary>Tests that share the redirected user folders (the mod inbox) or set environment variables run one at a time.</summary>
[CollectionDefinition("User folders", DisableParallelization = true)]
public class UserFoldersCollection;

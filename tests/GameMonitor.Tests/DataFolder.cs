using System.Runtime.CompilerServices;
using GameMonitor.Services;

namespace GameMonitor.Tests;

/// <summary>
/// AppPaths is computed once from ApplicationData, which on Linux is XDG_CONFIG_HOME, so the
/// tests point it at a fresh folder before anything reads it. Tests that use the folder share one
/// collection and empty it first.
/// </summary>
internal static class DataFolder
{
    [ModuleInitializer]
    internal static void Initialize() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("gamemonitor-tests-").FullName);

    internal static void Reset()
    {
        if (Directory.Exists(AppPaths.RootDirectory)) Directory.Delete(AppPaths.RootDirectory, true);
        AppPaths.EnsureDirectories();
    }
}

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DataFolderCollection
{
    public const string Name = "data folder";
}

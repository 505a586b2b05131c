/*
 * Shared set-up: the tests run one at a time, and each starts without the Daten folder beside the
 * test assembly and without the legacy folder, which lies in a temporary XDG_CONFIG_HOME that is set
 * before the data service is first used.
 */
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kapplan.Tests;

public abstract class TestData
{
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "kapplan-tests-config");
    public static readonly string LegacyFile = Path.Combine(ConfigHome, "PrineRa", "Einsatzplanung", "kapplan-data.json");
    public static readonly string DataFolder = Path.Combine(AppContext.BaseDirectory, "Daten");

    /// <summary>
    /// The folder must exist before the data service reads it, or the application data folder
    /// comes back empty on Linux.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryConfigHome()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        Directory.CreateDirectory(ConfigHome);
    }

    protected TestData()
    {
        foreach (var folder in new[] { DataFolder, Path.Combine(ConfigHome, "PrineRa") })
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
    }
}

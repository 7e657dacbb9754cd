/*
 * Computes once, at construction, where the application's data files and folders live, rooted at a
 * caller-given directory or at a product folder under local application data.
 */
namespace PelneDex.Infrastructure;

public sealed class ApplicationPaths
{
    private const string ProductFolderName = "PelneDex";

    public ApplicationPaths(string? rootOverride = null)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Without an override the database becomes <local app data>/PelneDex/pelnedex.db; an
        // override replaces the whole root.
        RootDirectory = rootOverride ?? Path.Combine(local, ProductFolderName);
        DatabasePath = Path.Combine(RootDirectory, "pelnedex.db");
        ConfigurationPath = Path.Combine(RootDirectory, "configuration.json");
        MasterKeyPath = Path.Combine(RootDirectory, "master.key");
        OwnerGuardPath = Path.Combine(RootDirectory, "owner-guard.dat");
        LogDirectory = Path.Combine(RootDirectory, "logs");
        // Models sit beside the running program, so the root override never moves them.
        ModelDirectory = Path.Combine(AppContext.BaseDirectory, "Models");
    }

    public string RootDirectory { get; }
    public string DatabasePath { get; }
    public string ConfigurationPath { get; }
    public string MasterKeyPath { get; }
    public string OwnerGuardPath { get; }
    public string LogDirectory { get; }
    public string ModelDirectory { get; }

    public void EnsureCreated()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(LogDirectory);
    }
}

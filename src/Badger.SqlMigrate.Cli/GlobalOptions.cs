using Badger.SqlMigrate.Core.Bundles;

namespace Badger.SqlMigrate.Cli;

/// <summary>The options every command accepts, rebuilt from each parse.</summary>
public sealed record GlobalOptions(string ProjectDir, string? Environment, string? ConnectionString, string[] Variables, bool ClaimEnvironment, ConsoleOutput Out, string? Bundle);

/// <summary>Where a command reads scripts (ProjectDir), bsm.yaml (ConfigDir) and relative paths (BaseDir) from.</summary>
public sealed record Workspace(string ProjectDir, string ConfigDir, string BaseDir, BundleManifest? Manifest = null);

namespace Badger.SqlMigrate.Core;

/// <summary>Who ran a command and where, recorded with every journal event.</summary>
public sealed record Actor(string User, string Host, string ToolVersion)
{
    public static Actor Current(string toolVersion) =>
        new(System.Environment.GetEnvironmentVariable("BSM_AUTHOR") ?? System.Environment.UserName, System.Environment.MachineName, toolVersion);
}

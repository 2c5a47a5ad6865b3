namespace Badger.SqlMigrate.Core;

/// <summary>A failure the user sees as one message (exit code 1), never a stack trace.</summary>
public sealed class MigrationException : Exception
{
    public MigrationException(string message) : base(message)
    {
    }

    public MigrationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

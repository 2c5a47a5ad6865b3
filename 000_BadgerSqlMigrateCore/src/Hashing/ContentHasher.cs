namespace Badger.SqlMigrate.Core.Hashing;

public static class ContentHasher
{
    /// <summary>Lower-case hex SHA-256 of the UTF-8 text.</summary>
    public static string Hash(string text) => throw new NotImplementedException();

    /// <summary>The file's text with a BOM dropped and CRLF turned into LF, so checkouts hash alike.</summary>
    public static string ReadNormalized(string path) => throw new NotImplementedException();
}

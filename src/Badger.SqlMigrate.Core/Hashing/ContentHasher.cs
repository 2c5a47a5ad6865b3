using System.Security.Cryptography;
using System.Text;

namespace Badger.SqlMigrate.Core.Hashing;

public static class ContentHasher
{
    /// <summary>Lower-case hex SHA-256 of the UTF-8 text.</summary>
    public static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>The file's text with a BOM dropped and CRLF turned into LF, so checkouts hash alike.</summary>
    public static string ReadNormalized(string path) =>
        File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal);
}

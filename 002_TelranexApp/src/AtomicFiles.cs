using System.IO;
using System.Text.Json;
using Telranex.Core;

namespace Telranex.App;

/// <summary>
/// Writes the files the app produces through a durable write, and reads and
/// restores them.
/// </summary>
public static class AtomicFiles
{
    /// <summary>
    /// The serializer uses web defaults, so property names are camel case, and the output is
    /// indented.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static Task WriteJsonAsync(string path, object value, CancellationToken cancellationToken)
        => WriteTextAsync(path, JsonSerializer.Serialize(value, JsonOptions), cancellationToken);

    // UTF-8 without a byte-order mark.
    public static Task WriteTextAsync(string path, string value, CancellationToken cancellationToken)
        => DurableFile.WriteAsync(path, System.Text.Encoding.UTF8.GetBytes(value), cancellationToken);

    /// <summary>The file's content, or null when there is no such file.</summary>
    public static byte[]? Read(string path)
        => !File.Exists(path) ? null : File.ReadAllBytes(path);

    /// <summary>Restores a file's previous content, no file at all when there was none.</summary>
    public static async Task RestoreAsync(string path, byte[]? content, CancellationToken cancellationToken)
    {
        // File.Delete does not throw when the file is absent, so restoring "no file" can be
        // repeated.
        if (content is null) File.Delete(path);
        else await DurableFile.WriteAsync(path, content, cancellationToken).ConfigureAwait(false);
    }
}

// Stand-in for the host's own implementations of its log, file storage and state-path services,
// used by the example and the tests in the host's place.
namespace SDM.Core.Abstractions;

/// <summary>
/// Writes log lines to the console.
/// </summary>
public sealed class ConsoleLogService : ILogService
{
    public void Info(string message) => Console.WriteLine("[INFO] " + message);

    public void Warn(string message) => Console.WriteLine("[WARN] " + message);
}

/// <summary>
/// Reads and writes files on the local file system.
/// </summary>
public sealed class FileStorageService : IFileStorageService
{
    public string? ReadAllText(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    public void WriteAllTextAtomic(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporaryPath, content);
        File.Move(temporaryPath, path, overwrite: true);
    }

    public bool Exists(string path) => File.Exists(path);
}

/// <summary>
/// Places the host's state under the folder given to the constructor.
/// </summary>
public sealed class StoragePathService(string stateFolder) : IStoragePathService
{
    public string GetApplicationStatePath(params string[] parts) => Path.Combine([stateFolder, .. parts]);
}

// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): small file and path helpers.
namespace Prireto.Common.Core.Utils;

public static class FileHelper
{
    public static string EnsureTrailingDelimiter(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        return Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;
    }

    public static void EnsureDirectoryExists(string directory)
    {
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    public static void DeleteFile(string filePath)
    {
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    /// <summary>The extension of a file name with its dot ("" when it has none).</summary>
    public static string GetFileExtension(string fileName) => Path.GetExtension(fileName ?? string.Empty);
}

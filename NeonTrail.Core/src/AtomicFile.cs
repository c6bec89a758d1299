namespace NeonTrail;

public static class AtomicFile
{
    /// <summary>
    /// Writes beside the target first, then replaces it in one move, so a crash never leaves half a
    /// file. The folder is created on first use.
    /// </summary>
    public static void WriteAllText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, overwrite: true);
    }
}

using System.Text.Json;

namespace MyDataDocs.Core;

/// <summary>Whole-file JSON store. The data set is small (clients, requests, debts), so no database engine is warranted.</summary>
public sealed class JsonDataStore<T> where T : new()
{
    private readonly string _path;
    /// <summary>
    /// Set by each Load and checked by Save. A Save before any Load is allowed.
    /// </summary>
    private bool _unreadable;

    public JsonDataStore(string path) => _path = path;

    /// <summary>
    /// Reads the file; a missing file yields a fresh instance.
    ///
    /// A file that cannot be read also yields a fresh instance, but the store remembers it, and
    /// Save refuses to write while the file is unreadable, so a later Save can never
    /// clobber the (possibly recoverable) original with the fresh instance.
    /// </summary>
    public T Load()
    {
        try
        {
            // Reset before reading, so a later successful Load enables Save again.
            _unreadable = false;
            // A missing file, or one holding JSON null, gives a fresh instance.
            return JsonFile.Read<T>(_path) ?? new T();
        }
        catch (Exception)
        {
            // Do not move the unreadable file aside here: that lets a later Load/Save treat it as a
            // legitimately empty store and overwrite or "rebuild" over the evidence.
            _unreadable = true;
            return new T();
        }
    }

    /// <summary>
    /// Keeps a .bak copy of the previous file, then writes atomically: a temp file is written
    /// and moved over the target.
    /// </summary>
    public void Save(T value)
    {
        // Throws instead of writing while the last Load failed, so the unread file stays
        // untouched.
        if (_unreadable)
            throw new IOException(
                "Το αρχείο " + Path.GetFileName(_path) +
                " δεν διαβάστηκε, οπότε δεν γράφεται από πάνω. Έλεγξέ το ή μετονόμασέ το.");
        // Copied before writing, so the .bak always holds the previous file. If the write fails,
        // both the original and the .bak remain.
        if (File.Exists(_path))
            File.Copy(_path, _path + ".bak", overwrite: true);
        JsonFile.Write(_path, value);
    }
}

internal static class JsonFile
{
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public static T? Read<T>(string path)
    {
        if (!File.Exists(path))
            return default;
        string json = File.ReadAllText(path);
        // Malformed JSON throws here. Load catches that and marks the store unreadable.
        return JsonSerializer.Deserialize<T>(json, Opts);
    }

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A crash mid-write leaves only the .tmp file. The target is replaced only by the final
        // Move.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Opts));
        File.Move(tmp, path, overwrite: true);
    }
}

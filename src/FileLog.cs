namespace MyDataDocs.Core;

/// <summary>Where the library writes what it did. The caller hands one in; NullLog when it doesn't.</summary>
public interface ILog
{
    void Info(string message);
    void Error(string message, Exception? ex = null);
}

/// <summary>
/// Καταγραφή σε αρχείο με αυτόματη λογοκρισία. Το αρχείο είναι απλό κείμενο —
/// ο πελάτης μπορεί να το δει ανά πάσα στιγμή, και ο υποστηρικτής να το στείλει χωρίς
/// να ανησυχεί ότι φεύγουν κλειδιά.
/// </summary>
public sealed class FileLog : ILog
{
    private readonly string _path;
    private readonly Redactor _redactor;
    private readonly object _gate = new();

    public FileLog(string path, Redactor redactor)
    {
        _path = path;
        _redactor = redactor;
        // The folder is created once here so later appends do not fail on a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
    }

    public void Info(string message) => Write("INFO", message);

    public void Error(string message, Exception? ex = null)
        => Write("ERROR", ex is null ? message : $"{message} | {ex.GetType().Name}: {ex.Message}");

    private void Write(string level, string message)
    {
        string line = $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} [{level}] {_redactor.Redact(message)}{Environment.NewLine}";
        // The lock orders appends from this instance only. Other FileLog objects on the same path
        // are not coordinated.
        try { lock (_gate) File.AppendAllText(_path, line); }
        catch { /* η καταγραφή είναι δευτερεύουσα — δεν διακόπτει τη λειτουργία */ }
    }
}

/// <summary>Καταγραφή που δεν γράφει τίποτα.</summary>
public sealed class NullLog : ILog
{
    public static readonly NullLog Instance = new();
    public void Info(string message) { }
    public void Error(string message, Exception? ex = null) { }
}

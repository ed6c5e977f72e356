/*
 * Gathers the report PDFs that exist for given clients and months and packs them into a zip.
 * Collect checks each client-and-month PdfPath and keeps only files on disk. Create writes to a
 * ".tmp" file and only then moves it over zipPath, so an existing archive is replaced only once
 * the new one is complete.
 */
using System.IO.Compression;

namespace MyDataDocs.Core;

public static class ReportZip
{
    public static List<string> Collect(string root, IEnumerable<string> clientNames, YearMonth from, YearMonth to)
        => clientNames.SelectMany(n => YearMonth.Range(from, to)
            .Select(m => ReportPaths.PdfPath(root, n, m)))
            .Where(File.Exists)
            .ToList();

    /// <summary>Zip the files, keeping the path relative to <paramref name="root"/> so
    /// "Πελάτης\2024\01_2024.pdf" survives. Returns the number of files added.</summary>
    public static int Create(string zipPath, string root, IReadOnlyList<string> files)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath))!);
        var tmp = zipPath + ".tmp";
        if (File.Exists(tmp)) File.Delete(tmp);
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            foreach (var f in files)
            {
                // Zip entries use '/' as their separator, so Windows backslashes are converted.
                var entry = Path.GetRelativePath(root, f).Replace('\\', '/');
                zip.CreateEntryFromFile(f, entry, CompressionLevel.Optimal);
            }
        }
        File.Move(tmp, zipPath, overwrite: true);
        // The count of files passed in, each of which was added above.
        return files.Count;
    }
}

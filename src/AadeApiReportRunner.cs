/*
 * For one client, downloads the monthly report PDFs for a range of months and returns a
 * ClientReportResult that puts each requested month into Skipped, Downloaded, NotAvailable or
 * Errors. The calls on the shared api session must come in this order: sign-in, then
 * OpenReportsAsync, which stores the AFM that the availability and PDF calls need. A failure on
 * one month is logged and the loop moves on to the next. A rejected sign-in, a cancellation or any
 * other failure ends the run with Status set to LoginFailed, Cancelled or Failed.
 */
namespace MyDataDocs.Core;

// Download of the ΑΑΔΕ monthly reports for given clients, using the portal's own web
// API (AadeMonthlyReportApi): logs into Taxisnet, opens the Μηνιαία Ενημέρωση reports
// app, asks which months have a report (getEtos) and downloads each missing one as a
// PDF (getPrintPDF), straight to the client's folder. No browser, no captcha.
public static class AadeApiReportRunner
{
    public static async Task<ClientReportResult> RunClientAsync(
        AadeMonthlyReportApi api, ClientInfo client, YearMonth from, YearMonth to,
        string root, bool skipExisting, IProgress<string>? log, CancellationToken ct)
    {
        void Log(string m) => log?.Report($"[{client.Name}] {m}");
        var res = new ClientReportResult { ClientName = client.Name };
        try
        {
            var requested = YearMonth.Range(from, to);
            // With skipExisting, a month counts as done when its PDF path exists. For example,
            // with Jan–Mar requested and only Feb's file present, pending is Jan and Mar and Feb
            // goes to Skipped.
            var pending = skipExisting
                ? requested.Where(m => !File.Exists(ReportPaths.PdfPath(root, client.Name, m))).ToList()
                : requested.ToList();
            res.Skipped.AddRange(requested.Except(pending));
            // Returns before signing in, so nothing is sent over the network when every month is
            // already on disk.
            if (pending.Count == 0) { Log("Όλοι οι μήνες υπάρχουν ήδη στον φάκελο"); return res; }

            Log("1/4 Σύνδεση στο TAXISnet…");
            if (!await api.LoginAsync(client.TaxisUsername, client.TaxisPassword, ct))
            {
                res.Status = ReportClientStatus.LoginFailed;
                Log("Λάθος κωδικοί TAXISnet ή κλειδωμένος λογαριασμός");
                return res;
            }
            Log("2/4 Μηνιαία Ενημέρωση…");
            string afm = await api.OpenReportsAsync(ct);
            // A mismatch only logs a warning, and the downloads still use the account's own AFM.
            if (!string.IsNullOrWhiteSpace(client.Afm) && client.Afm.Trim() != afm)
                Log($"Προσοχή: ο ΑΦΜ του λογαριασμού TAXISnet ({afm}) διαφέρει από τον ΑΦΜ του πελάτη ({client.Afm})");
            Log("3/4 Διαθέσιμοι μήνες…");
            var avail = await api.GetAvailabilityAsync(ct);
            Log("4/4 PDF…");

            foreach (var ym in pending)
            {
                ct.ThrowIfCancellationRequested();
                // A month the portal lists no report for goes to NotAvailable, not Errors.
                if (!avail.TryGetValue(ym.Year, out var months) || !months.Contains(ym.Month))
                {
                    res.NotAvailable.Add(ym);
                    continue;
                }
                try
                {
                    var bytes = await api.GetPdfAsync(ym.Year, ym.Month, ct);
                    var path = ReportPaths.PdfPath(root, client.Name, ym);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    var tmp = path + ".tmp";                 // write then rename, so a cancelled download never leaves a broken file
                    await File.WriteAllBytesAsync(tmp, bytes, ct);
                    // With overwrite set to true, the rename replaces any file already at the
                    // path, such as one kept when skipExisting is false.
                    File.Move(tmp, path, true);
                    res.Downloaded.Add(ym);
                    Log($"Λήψη {ym} ✓");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // The error is recorded for this month only. Cancellation is rethrown above so
                    // that it reaches the outer handler instead.
                    res.Errors.Add($"{ym}: {ex.Message}");
                    Log($"Σφάλμα στη λήψη {ym}: {ex.Message}");
                }
            }
            string end = $"Τέλος: {res.Downloaded.Count} νέα αρχεία";
            if (res.NotAvailable.Count > 0) end += ", χωρίς αναφορά στην ΑΑΔΕ: " + string.Join(", ", res.NotAvailable);
            Log(end);
        }
        catch (OperationCanceledException)
        {
            // Months downloaded before the cancellation stay in the returned result.
            res.Status = ReportClientStatus.Cancelled;
            Log("Ακυρώθηκε");
        }
        catch (Exception ex)
        {
            res.Status = ReportClientStatus.Failed;
            // Only AadeApiException messages reach Message, and other errors get generic text. The
            // log still shows the raw message.
            res.Message = ex is AadeApiException ? ex.Message : "Γενικό σφάλμα";
            Log("Σφάλμα: " + ex.Message);
        }
        return res;
    }
}

// Example: a client's myDATA documents for a period, each printed with the totals of each side.
//   dotnet run --project examples/FetchDocs -- <base URL> <aade-user-id> <subscription key> <from dd/MM/yyyy> <to dd/MM/yyyy>
using System.Globalization;
using MyDataDocs.Core;

if (args.Length != 5)
{
    Console.Error.WriteLine("Χρήση: FetchDocs <base URL> <aade-user-id> <κλειδί> <από dd/MM/yyyy> <έως dd/MM/yyyy>");
    return 2;
}
DateTime Day(string s) => DateTime.ParseExact(s, "dd/MM/yyyy", CultureInfo.InvariantCulture);

using var http = new HttpClient();
var api = new MyDataClient(http, args[0], args[1], args[2]);
var client = new ClientInfo { Name = args[1], UserId = args[1], SubscriptionKey = args[2] };
try
{
    var result = await DocService.FetchAsync(api, client, Day(args[3]), Day(args[4]));
    foreach (var (title, docs) in new[] { ("ΕΣΟΔΑ", result.Income), ("ΕΞΟΔΑ", result.Expenses) })
    {
        Console.WriteLine(title);
        foreach (var d in docs)
            Console.WriteLine($"  {d.IssueDate:dd/MM/yyyy} ΜΑΡΚ {d.Mark} {d.InvoiceType} {d.SeriesNumber} {d.CounterpartAfm} " +
                              $"{d.CounterpartName} {d.Gross:N2}{(d.IsCancelled ? " (ακυρωμένο)" : "")}");
        Console.WriteLine($"  Σύνολο: {docs.Count} παραστατικά, καθαρό {docs.Sum(d => d.Net):N2}, ΦΠΑ {docs.Sum(d => d.Vat):N2}, " +
                          $"μικτό {docs.Sum(d => d.Gross):N2}");
    }
    return 0;
}
catch (MyDataException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

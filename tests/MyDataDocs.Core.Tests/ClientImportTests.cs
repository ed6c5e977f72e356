using ClosedXML.Excel;
using MyDataDocs.Core;

namespace MyDataDocs.Core.Tests;

public sealed class ClientImportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("import").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The app's own template with the given rows below its header.</summary>
    private string Filled(bool includeTaxis, bool includeKeao, params object[][] rows)
    {
        var path = Path.Combine(_dir, Guid.NewGuid() + ".xlsx");
        ClientImport.CreateTemplate(path, includeTaxis, includeKeao);
        using (var wb = new XLWorkbook(path))
        {
            var ws = wb.Worksheet(ClientImport.SheetName);
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    ws.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            wb.Save();
        }
        return path;
    }

    [Fact]
    public void Template_with_two_clients_reads_back_and_validates()
    {
        var path = Filled(true, false,
            ["094014201", "Αλφα ΑΕ", "alfa", "key-1", "alfa-tx", "pass-1", "", "a@example.gr"],
            ["094014202", "Βήτα ΟΕ", "beta", "key-2", "beta-tx", "pass-2", "", ""]);

        var rows = ClientImport.Read(path);
        ClientImport.Validate(rows, [], updateExisting: false);

        Assert.Equal(2, rows.Count);
        Assert.Equal(("094014201", "Αλφα ΑΕ", "pass-1"), (rows[0].Afm, rows[0].Name, rows[0].TaxisPassword));
        Assert.Equal(ImportStatus.Ok, rows[0].Status);
        Assert.Equal(ImportAction.Add, rows[0].Action);
        Assert.Equal(MyDataCheck.Pending, rows[0].MyDataCheck);
        Assert.Equal(ImportStatus.Error, rows[1].Status);
        Assert.Contains("λάθος ΑΦΜ (9 ψηφία με ψηφίο ελέγχου)", rows[1].Errors);
    }
}

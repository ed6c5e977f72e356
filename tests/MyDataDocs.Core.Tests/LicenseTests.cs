/*
 * Tests LicenseService and LicenseRequest without a real licence file. The machine code is derived
 * from a device string and is checked for shape and for how it treats case and spaces. Check must
 * refuse a blank text, a wrong header, an unreadable payload, and a well-formed payload with a
 * random signature. LicenseRequest is checked for the problems it lists and for the mail body and
 * mailto link it builds.
 */
using System.Security.Cryptography;
using System.Text;
using MyDataDocs.Core;

namespace MyDataDocs.Core.Tests;

public sealed class LicenseTests
{
    [Fact]
    public void Machine_code_is_four_groups_and_ignores_case_and_spaces()
    {
        var code = LicenseService.MachineCodeFrom("Device-ABC");

        // The code has four groups of four base32 characters, A to Z and 2 to 7, joined by dashes.
        Assert.Matches("^[A-Z2-7]{4}-[A-Z2-7]{4}-[A-Z2-7]{4}-[A-Z2-7]{4}$", code);
        // Case and surrounding spaces are ignored, while one changed character gives a different
        // code.
        Assert.Equal(code, LicenseService.MachineCodeFrom("  device-abc "));
        Assert.NotEqual(code, LicenseService.MachineCodeFrom("device-abd"));
    }

    [Fact]
    public void Check_with_the_production_key_refuses_what_it_was_not_signed_for()
    {
        var service = new LicenseService(LicenseService.MachineCodeFrom("pc"));
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            """{"V":1,"Machine":"X","Issued":"2026-01-01","Expires":"2099-12-31"}"""));
        // 72 random bytes go where the signature belongs, and the production key's check must
        // reject them.
        var foreign = Convert.ToBase64String(RandomNumberGenerator.GetBytes(72));

        Assert.Equal(LicenseState.Missing, service.Check(" ").State);
        // The text holds header, payload and signature on separate lines; here only the header is
        // wrong.
        Assert.Equal(LicenseState.Invalid, service.Check($"OTHER-HEADER\n{payload}\n{foreign}").State);
        var broken = service.Check($"{LicenseService.Header}\n!!!\n{foreign}");
        Assert.Equal((LicenseState.Invalid, "Το αρχείο άδειας είναι κατεστραμμένο."), (broken.State, broken.Message));
        // Windows line endings and a trailing newline still split correctly, so only the signature
        // is left to fail.
        var unsigned = service.Check($"{LicenseService.Header}\r\n{payload}\r\n{foreign}\r\n");
        Assert.Equal(LicenseState.Invalid, unsigned.State);
        Assert.False(unsigned.Ok);
        Assert.Null(unsigned.Info);
    }

    [Fact]
    public void Request_lists_its_problems_and_builds_the_mail()
    {
        // With the fields empty and "x" as partner code, Problems joins every missing or wrong
        // item into one sentence.
        var empty = new LicenseRequest("M", "", "", "", "", "", "1.0", Partner: "x");
        Assert.Equal("Συμπλήρωσε: επωνυμία, σωστός ΑΦΜ (9 ψηφία), email, σωστός κωδικός συνεργάτη (λατινικά/ψηφία, π.χ. PARTNER01).",
            empty.Problems());

        // The office name and the partner code are trimmed, and the partner code is upper-cased in
        // the body.
        var full = new LicenseRequest("ABCD-EFGH-IJKL-MNOP", " Γραφείο Α ", "094014201", "a@b.gr", "210", "Δοκιμή 14 ημερών", "1.0",
            Partner: " partner01 ");
        Assert.Equal("", full.Problems());
        Assert.Contains("Κωδικός υπολογιστή: ABCD-EFGH-IJKL-MNOP\nΕπωνυμία γραφείου: Γραφείο Α\nΑΦΜ: 094014201", full.Body);
        Assert.Contains("Κωδικός συνεργάτη: PARTNER01\n", full.Body);
        Assert.StartsWith("mailto:info@orbis-soft.example?subject=MyDataDocs%20%CE%B1%CE%AF%CF%84%CE%B7%CE%BC%CE%B1", full.MailtoUri);
        // The mailto link carries the body escaped with Uri.EscapeDataString.
        Assert.Contains(Uri.EscapeDataString(full.Body), full.MailtoUri);
    }
}

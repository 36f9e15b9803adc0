/*
 * Checks license-key validation and the trial state that LicenseStateService computes over a fresh
 * TestDatabase. KeyWithRandomSignature builds a key in the form base64 payload, ".", base64
 * signature, with a real payload and a signature that cannot match. The validation tests separate
 * malformed keys from signature mismatches, and the activation test drives ActivationView on a UI
 * thread. The state tests adjust the stored TrialStartedUtc setting and the Users table's
 * CreatedDate between evaluations. The final test checks the request code's plaintext layout.
 */
using System.Text;
using System.Windows.Forms;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Services;
using DraneRia.Core.Services.Licensing;
using DraneRia.UI.Forms;
using DraneRia.UI.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DraneRia.Tests;

public class LicenseTests
{
    /// <summary>A well-formed key whose signature is random bytes: it must never verify.</summary>
    private static string KeyWithRandomSignature()
    {
        // The payload embeds this machine's fingerprint and an expiry far in the future, so the
        // signature is what the test expects to fail.
        string payload = "{\"companyName\":\"Acme Ltd\",\"licenseId\":\"L-42\",\"issuedDateUtc\":\"2026-01-01T00:00:00Z\","
            + "\"expiryDateUtc\":\"2099-01-01T00:00:00Z\",\"hardwareFingerprint\":\"" + HardwareFingerprintService.GetFingerprint().Fingerprint + "\"}";
        // The 256 bytes are freshly random on every call, so the signature differs each time.
        var signature = new byte[256];
        new Random().NextBytes(signature);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "." + Convert.ToBase64String(signature);
    }

    /// <summary>
    /// Each call builds a fresh service over the test database's settings and users, so every
    /// Evaluate reflects the settings as stored at that moment.
    /// </summary>
    private static LicenseStateService StateService(TestDatabase db) =>
        new(new AppSettingsRepository(db.Factory), new UserRepository(db.Factory), new FileLogger(Path.Combine(db.Directory, "logs")));

    [Theory]
    [InlineData("no-separator-here")]
    [InlineData("not base64!.c2ln")]
    [InlineData("bm90IGpzb24=.c2ln")]
    public void MalformedKeysAreRefusedAsMalformed(string key)
    {
        using var db = new TestDatabase();
        LicenseValidationResult result = LicenseService.ValidateLicense(key, new FileLogger(db.Directory));
        Assert.False(result.IsValid);
        Assert.Equal(LicenseFailureReason.MalformedLicenseKey, result.FailureReason);
        // A malformed key yields no payload fields, so CompanyName stays null.
        Assert.Null(result.CompanyName);
    }

    [Fact]
    public void AWellFormedKeyWithABadSignatureIsRefusedWithItsPayloadStillShown()
    {
        using var db = new TestDatabase();
        LicenseValidationResult result = LicenseService.ValidateLicense(KeyWithRandomSignature(), new FileLogger(db.Directory));
        Assert.False(result.IsValid);
        Assert.Equal(LicenseFailureReason.SignatureMismatch, result.FailureReason);
        // After a signature mismatch the payload is still parsed, so its fields can be shown
        // alongside the refusal.
        Assert.Equal("Acme Ltd", result.CompanyName);
        Assert.Equal("L-42", result.LicenseId);
        Assert.Equal(new DateTime(2099, 1, 1, 0, 0, 0, DateTimeKind.Utc), result.ExpiryDateUtc);
    }

    [Fact]
    public void ActivationShowsTheTrialAndStoresNoRefusedKey()
    {
        UiThread.Run(() =>
        {
            using var db = new TestDatabase();
            var settings = new AppSettingsRepository(db.Factory);
            using var view = new ActivationView(settings, StateService(db).Evaluate(), new FileLogger(Path.Combine(db.Directory, "logs")));
            view.Show();
            List<Control> controls = AllControls(view).ToList();
            // A fresh database has just started its trial, so the view shows all 14 days.
            Assert.Contains(controls, c => c is Label && c.Text.Contains("14-day trial with 14 day(s) remaining"));
            // The key box is the only multiline text box that is editable.
            TextBox keyBox = controls.OfType<TextBox>().Single(t => t.Multiline && !t.ReadOnly);
            Button activate = controls.OfType<Button>().Single(b => b.Text == "Activate");

            keyBox.Text = "not a licence key";
            activate.PerformClick();
            Assert.Contains(controls, c => c is Label && c.Visible && c.Text.StartsWith("This doesn't look like a valid License Key."));

            keyBox.Text = KeyWithRandomSignature();
            activate.PerformClick();
            Assert.Contains(controls, c => c is Label && c.Visible && c.Text.Contains("signature does not match"));

            // After both refusals the view is not activated, and the LicenseKey setting stays
            // unset.
            Assert.False(view.LicenseActivated);
            Assert.Null(settings.Get("LicenseKey"));
        });
    }

    [Fact]
    public void TheTrialCountsDownFromItsStoredStart()
    {
        using var db = new TestDatabase();
        var settings = new AppSettingsRepository(db.Factory);
        LicenseStateResult first = StateService(db).Evaluate();
        Assert.Equal(LicenseState.TrialActive, first.State);
        Assert.False(first.IsBlocking);
        // The first evaluation starts the trial and writes TrialStartedUtc, so later evaluations
        // count from that stored time.
        Assert.Equal(14, first.TrialDaysRemaining);
        Assert.NotNull(settings.Get("TrialStartedUtc"));

        settings.Set("TrialStartedUtc", DateTime.UtcNow.AddDays(-10.5).ToString("o"));
        // 14 minus 10.5 leaves 3.5 days, which is reported as 4, so a part day counts as a whole
        // remaining day.
        Assert.Equal(4, StateService(db).Evaluate().TrialDaysRemaining);
    }

    [Fact]
    public void ATrialThatBeganFifteenDaysAgoBlocksEvenIfItsStartIsDeletedOrMovedForward()
    {
        using var db = new TestDatabase();
        var settings = new AppSettingsRepository(db.Factory);
        settings.Set("TrialStartedUtc", DateTime.UtcNow.AddDays(-15).ToString("o"));
        LicenseStateResult expired = StateService(db).Evaluate();
        Assert.Equal(LicenseState.TrialExpired, expired.State);
        Assert.True(expired.IsBlocking);
        // A start 15 days back is past the 14-day trial, so it reports TrialExpired, blocks, and
        // shows 0 days remaining.
        Assert.Equal(0, expired.TrialDaysRemaining);

        // The database's first run (the built-in admin) was 15 days ago as well.
        using (var connection = new SqliteConnection("Data Source=" + db.Path))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // This backdates every user row by 15 days with direct SQL, so the database's own
            // first-run date is old too.
            command.CommandText = "UPDATE Users SET CreatedDate = datetime('now', '-15 days');";
            command.ExecuteNonQuery();
        }
        // With the Users dates old, the test expects blocking both when the stored start is
        // removed and when it is set to now.
        settings.Set("TrialStartedUtc", null!);
        Assert.True(StateService(db).Evaluate().IsBlocking);
        settings.Set("TrialStartedUtc", DateTime.UtcNow.ToString("o"));
        Assert.True(StateService(db).Evaluate().IsBlocking);
    }

    [Fact]
    public void AStoredKeyThatDoesNotValidateBlocks()
    {
        using var db = new TestDatabase();
        new AppSettingsRepository(db.Factory).Set("LicenseKey", KeyWithRandomSignature());
        LicenseStateResult state = StateService(db).Evaluate();
        Assert.Equal(LicenseState.LicenseKeyInvalid, state.State);
        Assert.True(state.IsBlocking);
        // The validation result is kept on the state, so the reason for the refusal travels with
        // it.
        Assert.Equal(LicenseFailureReason.SignatureMismatch, state.ValidationResult!.FailureReason);
    }

    [Fact]
    public void TheMachineRequestCodeCarriesCompanyFingerprintAndLabel()
    {
        using var db = new TestDatabase();
        var logger = new FileLogger(db.Directory);
        // The first argument is passed as null here.
        MachineRequestCodeResult code = MachineRequestCodeActions.TryGenerate(null!, "Acme Ltd", "Front desk", logger)!;
        HardwareFingerprintResult fingerprint = HardwareFingerprintService.GetFingerprint();
        // The plaintext is company, fingerprint and label joined by "|".
        Assert.Equal("Acme Ltd|" + fingerprint.Fingerprint + "|Front desk", code.Plaintext);
        Assert.Equal(64, fingerprint.Fingerprint.Length);
        // Convert.FromBase64String throws if the request code is not valid base64, and the decoded
        // bytes must not be empty.
        Assert.NotEmpty(Convert.FromBase64String(code.RequestCode));
    }

    /// <summary>
    /// Collects every nested control depth first, so controls inside panels are found as well.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));
}

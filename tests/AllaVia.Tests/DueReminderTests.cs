/*
 * Runs due-reminder emails end to end against a local SMTP server started by stubs/smtp/start.sh.
 * SmtpStandIn is a class fixture, so one server, one mail folder and one task folder serve every
 * test in DueReminderTests. Each test therefore gives its recipients its own tag, and For picks
 * that test's messages out of the shared folder by recipient. A test builds a shop of three gages
 * and enables reminders through AppService.ReminderAction: a preview first, then enable with that
 * preview's reviewId. It then sends either through the --due-reminders helper process or by
 * calling DueReminderRunner.RunAsync in this process, and checks the received mail, the attempt
 * history and the files under the state folder.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using AllaVia.Sidecar;
using AllaVia.Store;

namespace AllaVia.Tests;

/// <summary>
/// The SMTP stand-in (stubs/smtp/start.sh: a test authority the machine trusts, STARTTLS, sign-in)
/// started once for the class, and stopped at its end.
/// </summary>
public sealed class SmtpStandIn : IDisposable
{
    /// <summary>
    /// Passed to start.sh as the accepted sign-in and, through Settings, into the reminder
    /// settings. The server's envelope therefore records User as the signed-in account, which the
    /// send test compares.
    /// </summary>
    internal const string User = "gages@shop.test", Password = "app-pass-13";
    /// <summary>
    /// Two folders above the folder holding this source file. With the file in tests/AllaVia.Tests
    /// that is the repository root, from which the stubs scripts are found.
    /// </summary>
    internal static readonly string Repo = Path.GetFullPath(Path.Combine(SourceFolder(), "..", ".."));
    /// <summary>
    /// A new temporary folder for this fixture. start.sh is handed it, and For reads one .json
    /// envelope plus a matching .eml message per received mail from it.
    /// </summary>
    internal readonly string Mail = Directory.CreateTempSubdirectory("allavia-mail-").FullName;
    /// <summary>
    /// Read from the script's SMTP_PORT output and used as the port in every settings object.
    /// </summary>
    internal readonly int Port;
    /// <summary>
    /// The server's process id from SMTP_PID, kept only so Dispose can stop it.
    /// </summary>
    private readonly int pid;

    /// <summary>
    /// CallerFilePath fills file with the path of this source file at build time, so Repo does not
    /// depend on the folder the tests run from.
    /// </summary>
    private static string SourceFolder([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;

    public SmtpStandIn()
    {
        // Both streams are redirected: stdout is parsed for the port and process id, and stderr
        // serves as the failure message.
        var start = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Path.Combine(Repo, "stubs", "smtp", "start.sh"), Mail, "--user", User, "--password", Password })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // ReadToEnd returns only when the script closes its output. start.sh must therefore leave
        // the server running in the background and exit, or the fixture waits here.
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit fails the whole class, with the script's error text as the message.
        Assert.True(process.ExitCode == 0, error);
        // Splits stdout on spaces and trims each token, which drops a trailing newline. It keeps
        // only tokens containing '=' and splits each at its first '=', so a value may itself hold
        // '='. For example, "SMTP_PORT=2525 SMTP_PID=4242\n" yields SMTP_PORT → "2525" and
        // SMTP_PID → "4242". Other words are ignored, and a repeated key makes ToDictionary throw.
        var values = output.Split(' ', StringSplitOptions.TrimEntries).Select(v => v.Split('=', 2)).Where(v => v.Length == 2).ToDictionary(v => v[0], v => v[1]);
        // A missing key throws KeyNotFoundException and a non-numeric value throws
        // FormatException; either fails the fixture.
        Port = int.Parse(values["SMTP_PORT"]);
        pid = int.Parse(values["SMTP_PID"]);
        // DueReminderTask runs schtasks.exe; the stand-in keeps its tasks in a folder of its own.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        // These variables belong to the whole test process and pass to every child process started
        // later. Helper runs and schtasks calls therefore find the script in stubs ahead of any
        // other on PATH, and they write task files into this fresh folder. Tests look those files
        // up by the state folder's name.
        Environment.SetEnvironmentVariable("ALLAVIA_SCHTASKS_DIR", Directory.CreateTempSubdirectory("allavia-tasks-").FullName);
    }

    /// <summary>The messages received for one recipient: envelope and message text.</summary>
    internal (JsonElement Envelope, string Message)[] For(string recipient) => Directory.GetFiles(Mail, "*.json").Order()
        .Select(file => (JsonDocument.Parse(File.ReadAllText(file)).RootElement.Clone(), File.ReadAllText(Path.ChangeExtension(file, ".eml"))))
        .Where(m => m.Item1.GetProperty("to").EnumerateArray().Any(to => to.GetString() == recipient)).ToArray();

    public void Dispose()
    {
        // GetProcessById throws ArgumentException when no process has that id, as when the server
        // has already exited; that case is ignored so disposal does not fail.
        try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
    }
}

/// <summary>
/// Due-reminder emails: reminderAction as AppService serves it below the licence gate (reminders are
/// licensed work, and the Sample Shop does not lift that), the --due-reminders helper the send and
/// the daily task start, and DueReminderRunner.RunAsync with its transport, as Program runs it.
/// </summary>
public sealed class DueReminderTests(SmtpStandIn smtp) : IClassFixture<SmtpStandIn>
{
    /// <summary>
    /// Taken once as the UTC date when the class loads, so every shop built in a run shares one
    /// base date for its due dates.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>A shop with a gage due in 5 days, one 20 days overdue and one due in 200 days.</summary>
    private static string Shop()
    {
        var path = TestStore.CreateShop();
        using var writer = StoreWriter.Open(path, TestStore.Actor);
        // Each gage was last calibrated twelve months before Today, shifted by days. Going by the
        // due dates the summary gives: CAL-001 falls 5 days ahead (inside the 30-day horizon, so
        // due soon); CAL-002 falls 20 days back (overdue); CAL-003 falls 200 days ahead (beyond
        // the horizon, so left out of every reminder).
        foreach (var (id, days) in new[] { ("CAL-001", 5), ("CAL-002", -20), ("CAL-003", 200) })
        {
            var gage = Guid.NewGuid();
            // The gage is saved before Calibrate so the calibration has a gage to attach to; both
            // go through the one writer opened above.
            writer.SaveGage(TestStore.Gage(gage, id, Today.AddYears(-3)), TestStore.Actor);
            TestStore.Calibrate(writer, path, gage, Today.AddMonths(-12).AddDays(days));
        }
        // The writer is disposed as the method returns, so callers get the path with the writer
        // already closed.
        return path;
    }

    /// <summary>
    /// Calls ReminderAction directly, without the request dispatch that applies the licence gate.
    /// The result is round-tripped through JSON with Protocol.JsonOptions, so tests read the same
    /// property names the desktop app receives.
    /// </summary>
    private static JsonElement Act(AppService service, object parameters) => JsonSerializer.SerializeToElement(
        service.ReminderAction(JsonSerializer.SerializeToElement(parameters)), Protocol.JsonOptions);

    /// <summary>
    /// Passes only when ReminderAction throws SidecarRequestException. The returned Code is the
    /// refusal name the tests compare, such as Reminders.Review.
    /// </summary>
    private static string Refused(AppService service, object parameters) =>
        Assert.Throws<SidecarRequestException>(() => service.ReminderAction(JsonSerializer.SerializeToElement(parameters))).Code;

    private object Settings(string tag, string password = SmtpStandIn.Password, string security = "starttls",
        string[]? recipients = null, int horizonDays = 30) => new
    {
        host = "127.0.0.1", port = smtp.Port, security, from = "gages@shop.test", username = SmtpStandIn.User, password,
        recipients = recipients ?? [$"qa-{tag}@shop.test", $"lead-{tag}@shop.test"],
        dailyTime = "07:30", horizonDays, includeOverdue = true
    };

    /// <summary>Opens the shop, previews the settings and enables them; returns the state folder.</summary>
    private string Enable(AppService service, string root, string path, string tag)
    {
        // The store has to be open before a preview. The preview's reviewId then authorises
        // enable, which also needs confirmed = true.
        Sidecar.Ok(service, "openStore", new { path });
        var review = Act(service, new { action = "preview", settings = Settings(tag) }).GetProperty("reviewId").GetString();
        Assert.True(Act(service, new { action = "enable", reviewId = review, confirmed = true }).GetProperty("enabled").GetBoolean());
        // Derived from the state root and the shop path. It is the same folder the helper gets as
        // --state and DueReminderRunner.RunAsync gets as its argument.
        return DueReminderState.DirectoryFor(root, path);
    }

    /// <summary>
    /// Reads the attempt history through the state action and copies the attempts array into an
    /// array of elements.
    /// </summary>
    private static JsonElement[] Attempts(AppService service) => [.. Act(service, new { action = "state" }).GetProperty("attempts").EnumerateArray()];

    /// <summary>
    /// Starts the sidecar executable with --due-reminders ahead of the given arguments, as the
    /// daily task and the send do. The assert fails the test if the run takes longer than 120
    /// seconds, and the exit code is returned for the caller to check.
    /// </summary>
    private static int RunHelper(params string[] arguments)
    {
        using var process = Sidecar.StartProcess(["--due-reminders", .. arguments]);
        Assert.True(process.WaitForExit(120_000));
        return process.ExitCode;
    }

    [Fact]
    public void PreviewShowsTheDueListAndEnableKeepsTheSettingsAndRegistersTheDailyTask()
    {
        var path = Shop();
        var root = Directory.CreateTempSubdirectory("allavia-state-").FullName;
        // The state root passed here is where DueReminderState keeps each shop's reminder folder.
        using var service = new AppService(backupStateDirectory: root);
        Sidecar.Ok(service, "openStore", new { path });
        // Through the request path, the licence gate refuses even the read-only state action for
        // this shop. The Act and Refused calls below go straight to ReminderAction, under that
        // gate.
        Assert.Equal("License.Required", Sidecar.Error(service, "reminderAction", new { action = "state" }));

        var preview = Act(service, new { action = "preview", settings = Settings("p") });
        var due = preview.GetProperty("preview");
        // One overdue gage (CAL-002) and one due soon (CAL-001) give a count of 2. CAL-003, 200
        // days out, is past the 30-day horizon.
        Assert.Equal(("AllaVia – Test Machine Shop: 1 overdue, 1 due soon", 2), (due.GetProperty("subject").GetString(), due.GetProperty("count").GetInt32()));
        var body = due.GetProperty("body").GetString()!;
        // Overdue rows come before due-soon rows in the body.
        Assert.True(body.IndexOf("CAL-002 | Caliper CAL-002") < body.IndexOf("CAL-001 | Caliper CAL-001 | Due "), body);
        Assert.Contains(" | Days overdue: ", body);
        Assert.DoesNotContain("CAL-003", body);
        // The preview's settings echo reports that a password is set but carries no password
        // property.
        Assert.True(preview.GetProperty("settings").GetProperty("hasPassword").GetBoolean());
        Assert.False(preview.TryGetProperty("password", out _));

        // A cancelled preview can no longer be enabled.
        Assert.True(Act(service, new { action = "cancelPreview" }).GetProperty("cancelled").GetBoolean());
        // Cancelling drops the pending review, so enabling with its reviewId is refused as
        // Reminders.Review.
        Assert.Equal("Reminders.Review", Refused(service, new { action = "enable", reviewId = preview.GetProperty("reviewId").GetString(), confirmed = true }));

        // Enable runs a fresh preview, since the one above was cancelled.
        var state = Enable(service, root, path, "p");
        var read = Act(service, new { action = "state" });
        Assert.True(read.GetProperty("enabled").GetBoolean());
        Assert.Equal(["qa-p@shop.test", "lead-p@shop.test"], read.GetProperty("settings").GetProperty("recipients").EnumerateArray().Select(r => r.GetString()));
        // Enabling writes one current ReminderSenderRevision to the shop store, naming this
        // computer. Its RevisionId is what state reports as the designation.
        var sender = StoreReader.ReadCurrent<ReminderSenderRevision>(path).Single();
        Assert.Equal((true, Environment.MachineName), (sender.Enabled, sender.MachineName));
        Assert.Equal(sender.RevisionId, read.GetProperty("designation").GetProperty("revisionId").GetString());
        // The connection is kept sealed through DPAPI: the password is not in the file.
        var sealedBytes = File.ReadAllBytes(DueReminderState.ConfigurationPath(state));
        Assert.DoesNotContain(SmtpStandIn.Password, System.Text.Encoding.UTF8.GetString(sealedBytes));
        Assert.Equal(SmtpStandIn.Password, DueReminderState.Load(state)!.Settings.Password);
        // The task file is found among all files in the task folder by containing the state
        // folder's name. Single fails if none or more than one file matches.
        var task = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(Environment.GetEnvironmentVariable("ALLAVIA_SCHTASKS_DIR")!)
            .Single(f => File.ReadAllText(f).Contains(Path.GetFileName(state))))).RootElement;
        // The task runs the helper with only --state and no preview hash; its start time comes
        // from dailyTime 07:30.
        Assert.Equal($"--due-reminders --state \"{state}\"", task.GetProperty("arguments").GetString());
        Assert.Equal("DAILY every 1 day(s)", task.GetProperty("schedule").GetString());
        Assert.EndsWith("T07:30:00", task.GetProperty("start").GetString());
    }

    /// <summary>
    /// Each row breaks one setting, leaving the rest at their valid defaults, and names the refusal
    /// code preview must give.
    /// </summary>
    [Theory]
    [InlineData("password", "Reminders.Connection")]
    [InlineData("security", "Reminders.Connection")]
    [InlineData("recipients", "Reminders.Recipients")]
    [InlineData("address", "Reminders.Address")]
    [InlineData("horizon", "Reminders.Horizon")]
    public void PreviewRefusesSettingsThatCannotBeSentSafely(string mistake, string code)
    {
        using var service = Sidecar.NewService();
        Sidecar.Ok(service, "openStore", new { path = Shop() });
        // The default arm covers "horizon", with a negative horizon of -1 day.
        var settings = mistake switch
        {
            "password" => Settings("m", password: ""),
            "security" => Settings("m", security: "none"),
            "recipients" => Settings("m", recipients: []),
            "address" => Settings("m", recipients: ["QA <qa@shop.test>"]),
            _ => Settings("m", horizonDays: -1)
        };
        Assert.Equal(code, Refused(service, new { action = "preview", settings }));
        // A preview for sending uses the saved settings rather than any given ones. Reminders were
        // never enabled on this service, so there are none and the preview is refused.
        Assert.Equal("Reminders.NotEnabled", Refused(service, new { action = "preview", forSend = true }));
    }

    [Fact]
    public void SendDeliversOneMessagePerRecipientAndRecordsEachAttempt()
    {
        var path = Shop();
        var root = Directory.CreateTempSubdirectory("allavia-state-").FullName;
        using var service = new AppService(backupStateDirectory: root);
        var state = Enable(service, root, path, "s");
        // The send starts the --due-reminders helper with the reviewed preview hash, as the daily task does.
        service.StartReminderOverride = (directory, _, hash) => Assert.Equal(0, RunHelper("--state", directory, "--preview", hash));
        // A preview for sending takes no settings. It reads the enabled ones and yields the
        // reviewId and hash the send checks.
        var review = Act(service, new { action = "preview", forSend = true });

        // The send is accepted only with the reviewId of that preview and confirmed = true.
        Assert.True(Act(service, new { action = "send", reviewId = review.GetProperty("reviewId").GetString(), confirmed = true }).GetProperty("started").GetBoolean());

        foreach (var recipient in new[] { "qa-s@shop.test", "lead-s@shop.test" })
        {
            // Assert.Single requires exactly one received message per recipient.
            var (envelope, message) = Assert.Single(smtp.For(recipient));
            // Each envelope lists a single recipient, so every recipient gets a separate
            // transmission. The envelope also flags a secured session and names User as the
            // signed-in account.
            Assert.Equal((1, true, SmtpStandIn.User), (envelope.GetProperty("to").GetArrayLength(), envelope.GetProperty("secure").GetBoolean(), envelope.GetProperty("user").GetString()));
            // The subject is read through MimeKit because a header holding non-ASCII text, such as
            // the dash in the subject, is encoded in the raw message. The body lines are matched
            // in the raw text.
            Assert.Contains("Test Machine Shop: 1 overdue, 1 due soon", MimeKit.MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(message))).Subject);
            Assert.Contains("CAL-001 | Caliper CAL-001 | Due ", message);
            Assert.Contains("CAL-002 | Caliper CAL-002 | Due ", message);
        }
        var attempts = Attempts(service);
        // One attempt per recipient, both accepted by the server.
        Assert.Equal(["accepted", "accepted"], attempts.Select(a => a.GetProperty("outcome").GetString()));
        // Sorted before comparing, so the order in which the history lists attempts does not
        // matter.
        Assert.Equal(["lead-s@shop.test", "qa-s@shop.test"], attempts.Select(a => a.GetProperty("recipient").GetString()).Order());

        // The daily task's run on the same shop day sends nothing twice.
        Assert.Equal(0, RunHelper("--state", state));
        Assert.Single(smtp.For("qa-s@shop.test"));
        Assert.Equal(2, Attempts(service).Length);
    }

    [Fact]
    public void AChangeAfterThePreviewSendsNothing()
    {
        var path = Shop();
        var root = Directory.CreateTempSubdirectory("allavia-state-").FullName;
        using var service = new AppService(backupStateDirectory: root);
        var state = Enable(service, root, path, "c");
        // This preview fixes the due list the send must match.
        var review = Act(service, new { action = "preview", forSend = true }).GetProperty("reviewId").GetString();
        // Adds CAL-004, due in 3 days and inside the horizon, so the saved due records differ from
        // the preview.
        using (var writer = StoreWriter.Open(path, TestStore.Actor))
        {
            var gage = Guid.NewGuid();
            writer.SaveGage(TestStore.Gage(gage, "CAL-004", Today.AddYears(-3)), TestStore.Actor);
            TestStore.Calibrate(writer, path, gage, Today.AddMonths(-12).AddDays(3));
        }

        // The send compares the shop against the reviewed preview and is refused as
        // Reminders.Changed.
        Assert.Equal("Reminders.Changed", Refused(service, new { action = "send", reviewId = review, confirmed = true }));
        // A helper run with a preview hash that does not match still exits 0. It sends nothing and
        // records the reason as the state's problem.
        Assert.Equal(0, RunHelper("--state", state, "--preview", "A3E69FAA"));

        Assert.Empty(smtp.For("qa-c@shop.test"));
        var history = Act(service, new { action = "state" });
        // No attempt is recorded for a run stopped before sending.
        Assert.Equal(0, history.GetProperty("attempts").GetArrayLength());
        Assert.StartsWith("Saved due records changed after the preview.", history.GetProperty("problem").GetString());
    }

    [Theory]
    [InlineData("sender", "Suspended: This Windows account/computer is no longer the designated sender.")]
    [InlineData("access", "Suspended: The authorizing account or company access rules changed.")]
    public async Task AChangedSenderOrAccessRulesSuspendTheRun(string change, string problem)
    {
        var path = Shop();
        var root = Directory.CreateTempSubdirectory("allavia-state-").FullName;
        using var service = new AppService(backupStateDirectory: root);
        // The tag includes the change, so the two theory rows use distinct recipients.
        var state = Enable(service, root, path, "x" + change);
        using (var writer = StoreWriter.Open(path, TestStore.Actor))
        {
            // Replaces the designation written by enable with a new one carrying a random value,
            // so this computer is no longer the named sender.
            if (change == "sender")
                writer.DesignateReminderSender(StoreReader.ReadCurrent<ReminderSenderRevision>(path).Single().RevisionId, Guid.NewGuid().ToString("N"), true, TestStore.Actor);
            else
                writer.SetupAccess(new("boss", "Shop Boss", "secret-13", "accounts", new string('a', 64)), TestStore.Actor);
        }

        // Runs the reminders in this process with the default transport.
        await DueReminderRunner.RunAsync(state);

        Assert.Empty(smtp.For($"qa-x{change}@shop.test"));
        // The history is read from the state folder directly, without the service.
        var history = DueReminderState.History(state);
        Assert.Empty(history.Attempts);
        Assert.StartsWith(problem, history.LastProblem);
        // The sender change suspends reminders, so a preview for sending is refused. The access
        // change makes the service refuse even the state read.
        if (change == "sender")
            Assert.Equal("Reminders.Suspended", Refused(service, new { action = "preview", forSend = true }));
        else
            Assert.Equal("Access.AdministratorRequired", Refused(service, new { action = "state" }));
    }

    /// <summary>The first transmission goes out; the connection drops during the second.</summary>
    private sealed class DroppedConnection : IDueEmailTransport
    {
        /// <summary>
        /// Counts SendAsync calls on this instance, so a new instance starts over at the first
        /// transmission.
        /// </summary>
        private int sends;
        /// <summary>
        /// The first call goes through the real transport. Each later call throws IOException
        /// without contacting the server, and the runner records that as an unknown outcome, as the
        /// test below checks.
        /// </summary>
        public Task<DueEmailOutcome> SendAsync(DueEmailSettings settings, string recipient, string messageId, DueEmailPreview preview, CancellationToken token) =>
            ++sends == 1 ? new DueEmailTransport().SendAsync(settings, recipient, messageId, preview, token) : throw new IOException("Connection reset during DATA.");
    }

    [Fact]
    public async Task AnUncertainDeliveryIsNotResentUntilResolved()
    {
        var path = Shop();
        var root = Directory.CreateTempSubdirectory("allavia-state-").FullName;
        using var service = new AppService(backupStateDirectory: root);
        var state = Enable(service, root, path, "r");

        // Recipients go in settings order: the qa address is sent, and the lead address hits the
        // thrown exception.
        await DueReminderRunner.RunAsync(state, new DroppedConnection());
        // A later run with the real transport sends nothing: the qa address was accepted, and the
        // lead address waits on its unknown attempt.
        await DueReminderRunner.RunAsync(state);

        Assert.Single(smtp.For("qa-r@shop.test"));
        Assert.Empty(smtp.For("lead-r@shop.test"));
        var unknown = Attempts(service).Single(a => a.GetProperty("outcome").GetString() == "unknown");
        Assert.Equal("lead-r@shop.test", unknown.GetProperty("recipient").GetString());
        // The attempt's id is what resolve takes.
        var id = unknown.GetProperty("id").GetString();

        // Resolving needs confirmed = true; without it the request is refused as Reminders.Review.
        Assert.Equal("Reminders.Review", Refused(service, new { action = "resolve", id, decision = "retry" }));
        Assert.True(Act(service, new { action = "resolve", id, decision = "retry", confirmed = true }).GetProperty("resolved").GetBoolean());
        // The attempt is already resolved, so a second decision on the same id is refused as
        // Reminders.Changed.
        Assert.Equal("Reminders.Changed", Refused(service, new { action = "resolve", id, decision = "accepted", confirmed = true }));
        // Resolving with retry turns the unknown attempt into a refused one for the lead address,
        // now at the head of the list.
        Assert.Equal(("refused", "lead-r@shop.test"), (Attempts(service)[0].GetProperty("outcome").GetString(), Attempts(service)[0].GetProperty("recipient").GetString()));

        // The retry lets the next run send to the lead address again, while the qa address still
        // gets no second message.
        await DueReminderRunner.RunAsync(state);

        Assert.Single(smtp.For("lead-r@shop.test"));
        Assert.Single(smtp.For("qa-r@shop.test"));
        // The new accepted attempt now heads the list.
        Assert.Equal("accepted", Attempts(service)[0].GetProperty("outcome").GetString());
    }

    [Fact]
    public async Task DisableClearsTheSenderTheTaskAndTheConnectionButKeepsTheHistory()
    {
        var path = Shop();
        var root = Directory.CreateTempSubdirectory("allavia-state-").FullName;
        using var service = new AppService(backupStateDirectory: root);
        // The task is removed through the Windows Task Scheduler service, which this machine lacks;
        // the service's own hook deletes it through the schtasks stand-in instead.
        service.RemoveReminderTask = directory =>
        {
            using var delete = Process.Start(new ProcessStartInfo("schtasks", ["/Delete", "/TN", DueReminderState.TaskName(directory), "/F"]))!;
            delete.WaitForExit();
        };
        var state = Enable(service, root, path, "d");
        // One run sends to both recipients, leaving two attempts that must survive the disable.
        await DueReminderRunner.RunAsync(state);
        var tasks = Environment.GetEnvironmentVariable("ALLAVIA_SCHTASKS_DIR")!;
        // The task file written at enable exists before disabling.
        Assert.Contains(Directory.GetFiles(tasks), f => File.ReadAllText(f).Contains(Path.GetFileName(state)));

        // Disable names the sender revision it expects to clear. A revision id that is not the
        // current one is refused as Reminders.Changed and changes nothing.
        Assert.Equal("Reminders.Changed", Refused(service, new { action = "disable", expectedRevision = "reminder-sender:other" }));
        var sender = StoreReader.ReadCurrent<ReminderSenderRevision>(path).Single();
        // With the current revision id, disable succeeds and reports enabled false.
        Assert.False(Act(service, new { action = "disable", expectedRevision = sender.RevisionId }).GetProperty("enabled").GetBoolean());

        // Disabling writes a new sender revision with Enabled false rather than removing the
        // sender. It also removes the configuration file and the task file.
        Assert.False(StoreReader.ReadCurrent<ReminderSenderRevision>(path).Single().Enabled);
        Assert.False(File.Exists(DueReminderState.ConfigurationPath(state)));
        Assert.DoesNotContain(Directory.GetFiles(tasks), f => File.ReadAllText(f).Contains(Path.GetFileName(state)));
        // The two attempts from the run above are kept.
        Assert.Equal(2, Attempts(service).Length);
        // A helper run after disabling still exits 0 but sends nothing: the two recipients hold
        // two messages in total, as before.
        Assert.Equal(0, RunHelper("--state", state));
        Assert.Equal(2, smtp.For("qa-d@shop.test").Length + smtp.For("lead-d@shop.test").Length);
    }
}

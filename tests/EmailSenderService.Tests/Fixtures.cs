using System.Collections.Concurrent;
using MESF.Core.API.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;

// The tests share one queue table and one stand-in outbox.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmailSenderService.Tests;

/// <summary>The queue's database, as appsettings.json names it.</summary>
internal static class Queue
{
    /// <summary>
    /// Read from the test output folder, so the tests find their settings whatever the working
    /// directory is.
    /// </summary>
    public static readonly IConfiguration Settings =
        new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();

    public static ExecutionProcedureService Service() => new(Settings);

    public static void Clear() => Execute("TRUNCATE SYSTEM.EmailQueue", _ => { });

    /// <summary>Adds a mail; sendOffsetHours null leaves SendTime NULL.</summary>
    public static int Add(string subject, int? sendOffsetHours = null, int retries = 0, bool sent = false) =>
        (int)Execute("""
                     INSERT INTO SYSTEM.EmailQueue (SenderName, RecipientsTO, RecipientsBCC, Subject, Body, SendTime, SentAt, Retries)
                     VALUES ('Line 3', 'ops@plant.test', 'audit@plant.test', @subject, '<p>Batch done</p>',
                             LOCALTIMESTAMP + @offset * interval '1 hour', CASE WHEN @sent THEN LOCALTIMESTAMP END, @retries)
                     RETURNING EmailId
                     """, p => {
            // A null offset makes the SendTime product NULL, while -1 puts it an hour back; @sent
            // false leaves SentAt NULL because the CASE has no ELSE, and RecipientsCC is never
            // set. RETURNING makes ExecuteScalar yield the new EmailId.
            p.AddWithValue("subject", subject);
            // The explicit Integer type keeps @offset typed when its value is DBNull.
            p.AddWithValue("offset", NpgsqlTypes.NpgsqlDbType.Integer, (object?)sendOffsetHours ?? DBNull.Value);
            p.AddWithValue("sent", sent);
            p.AddWithValue("retries", retries);
        })!;

    /// <summary>
    /// Gives one row's state as (SentAt set, Retries); the result of Read is not checked, so an id
    /// with no row throws from GetBoolean.
    /// </summary>
    public static (bool Sent, int Retries) Read(int emailId)
    {
        using var connection = new NpgsqlConnection(Settings.GetConnectionString("MES"));
        connection.Open();
        using var command = new NpgsqlCommand("SELECT SentAt IS NOT NULL, Retries FROM SYSTEM.EmailQueue WHERE EmailId = @id", connection);
        command.Parameters.AddWithValue("id", emailId);
        using var reader = command.ExecuteReader();
        reader.Read();
        return (reader.GetBoolean(0), reader.GetInt32(1));
    }

    /// <summary>
    /// Opens a fresh connection per call and returns the first column of the first row, or null
    /// when there is none.
    /// </summary>
    private static object? Execute(string sql, Action<NpgsqlParameterCollection> bind)
    {
        using var connection = new NpgsqlConnection(Settings.GetConnectionString("MES"));
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        bind(command.Parameters);
        return command.ExecuteScalar();
    }
}

/// <summary>The mail relay and SMTP relay stand-in, started once in this process.</summary>
internal static class StandIn
{
    public const string ApiKey = "test-key";
    public const string SmtpUsername = "tester";
    public const string SmtpPassword = "s3cret";
    public const int SmtpPort = 2526;
    public const string Url = "http://127.0.0.1:5181";

    /// <summary>
    /// A new temporary folder per test process, so files from earlier runs never match Find.
    /// </summary>
    private static readonly string Outbox = Directory.CreateTempSubdirectory("outbox").FullName;

    private static readonly Lazy<Task> Started = new(() => MailStandIn.Program.StartAsync([
        "--HttpPort=5181", $"--SmtpPort={SmtpPort}", $"--ApiKey={ApiKey}", $"--SmtpUsername={SmtpUsername}",
        $"--SmtpPassword={SmtpPassword}", $"--Outbox={Outbox}", "--Logging:LogLevel:Default=Warning"
    ]));

    public static Task StartAsync() => Started.Value;

    /// <summary>The file of the message in outbox/api or outbox/smtp that holds the text, or null.</summary>
    public static string? Find(string folder, string text)
    {
        var path = Path.Combine(Outbox, folder);

        return Directory.Exists(path)
                   ? Directory.EnumerateFiles(path).FirstOrDefault(f => File.ReadAllText(f).Contains(text))
                   : null;
    }
}

/// <summary>Keeps every line logged through it.</summary>
internal sealed class ListLogger : ILogger, ILoggerProvider
{
    /// <summary>
    /// A concurrent queue, because the worker in WorkerTests logs from its own threads while the
    /// test reads the lines.
    /// </summary>
    public readonly ConcurrentQueue<string> Lines = new();

    public bool Has(string text) => Lines.Any(line => line.Contains(text));

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;

    /// <summary>
    /// Prefixes the level name, giving lines such as "Error: ..." that the tests search for.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
                            Func<TState, Exception?, string> formatter) =>
        Lines.Enqueue($"{logLevel}: {formatter(state, exception)}");

    /// <summary>
    /// Every category gets this same instance, so one list holds all of a host's log lines.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;
    public void Dispose() { }
}

// Stand-in for the Brevo API / mail relay and for an SMTP relay, listening on 127.0.0.1 with the
// settings in appsettings.json of the working directory (or --Name=value arguments). It keeps each
// message that it accepts in its outbox: api/<id>.json for POST /smtp/email, smtp/<id>.eml (headed
// by X-Envelope-To) for SMTP.
using System.Buffers;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace MailStandIn;

/// <summary>
/// Fakes both mail channels on loopback: StartAsync maps the POST endpoint and starts the web app,
/// then launches the SMTP server without awaiting it, tied to the app's stopping token so both end
/// together.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args) => await (await StartAsync(args)).WaitForShutdownAsync();

    /// <summary>Starts both servers; they stop with the returned application.</summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var builder  = WebApplication.CreateBuilder(args);
        var settings = builder.Configuration;
        var outbox   = settings["Outbox"] ?? "outbox";
        var app      = builder.Build();

        app.Urls.Add($"http://127.0.0.1:{settings["HttpPort"]}");

        app.MapPost("/smtp/email", async (HttpRequest request) => {
            if (request.Headers["api-key"] != settings["ApiKey"])
                return Results.Json(new { code = "unauthorized", message = "Key not found" }, statusCode: 401);

            var message = await request.ReadFromJsonAsync<JsonObject>();

            // Only the sender address and a non-empty to list are checked, whereas Brevo also
            // rejects a mail without subject or content.
            if (message?["sender"]?["email"] is null || message["to"] is not JsonArray { Count: > 0 })
                return Results.BadRequest(new { code = "missing_parameter", message = "sender and to are required" });

            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(outbox, "api"));
            await File.WriteAllTextAsync(Path.Combine(outbox, "api", id + ".json"), message.ToJsonString());

            return Results.Json(new { messageId = $"<{id}@127.0.0.1>" }, statusCode: 201);
        });

        var smtpOptions = new SmtpServerOptionsBuilder()
                          .ServerName("127.0.0.1")
                          .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, int.Parse(settings["SmtpPort"]!)))
                                                        .AllowUnsecureAuthentication())
                          .Build();

        var smtpServices = new SmtpServer.ComponentModel.ServiceProvider();
        smtpServices.Add(new OutboxStore(Path.Combine(outbox, "smtp")));
        smtpServices.Add(new DelegatingUserAuthenticator((user, password) => user == settings["SmtpUsername"]
                                                                             && password == settings["SmtpPassword"]));

        await app.StartAsync();
        _ = new SmtpServer.SmtpServer(smtpOptions, smtpServices).StartAsync(app.Lifetime.ApplicationStopping);

        return app;
    }

    private class OutboxStore(string folder) : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context,
                                                           IMessageTransaction transaction,
                                                           ReadOnlySequence<byte> buffer,
                                                           CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(folder);
            await using var file = File.Create(Path.Combine(folder, Guid.NewGuid().ToString("N") + ".eml"));

            var envelope = $"X-Envelope-To: {string.Join(", ", transaction.To.Select(m => m.AsAddress()))}\r\n";
            await file.WriteAsync(Encoding.UTF8.GetBytes(envelope), cancellationToken);

            foreach (var segment in buffer)
                await file.WriteAsync(segment, cancellationToken);

            return SmtpResponse.Ok;
        }
    }
}

/*
 * Starts the licensing server. Main runs RunHost and turns any startup exception into a one-line
 * error and exit code 1. RunHost checks secrets, loads and logs the SMTP settings, and opens
 * PostgreSQL. It then blocks while serving the web application until that stops.
 */
using System;
using System.IO;

using DBMS;
using Jalvivex.Licensing.Server.Email;

namespace Jalvivex.Licensing.Server.Host;

public class LicensingProgram
{
    /// <summary>PostgreSQL / license API data access singleton (<c>DBMS_CONNECTION</c>).</summary>
    public static DBAccess DBAccess = new DBMS.PostgreSQL();

    /// <summary>
    /// Set once in RunHost. SmtpOptions throws while this is null, so anything that reads it, such
    /// as the default email sender, must run after that step.
    /// </summary>
    private static LicensingSmtpOptions? _smtpOptions;

    /// <summary>SMTP settings loaded and verified during <see cref="Main"/> startup.</summary>
    public static LicensingSmtpOptions SmtpOptions =>
        _smtpOptions ?? throw new InvalidOperationException(
            "SMTP options were not initialized at host startup.");

    /// <summary>
    /// When startup has not stored options, reads them from the environment instead, without
    /// storing the result.
    /// </summary>
    internal static LicensingSmtpOptions ResolveSmtpOptions() =>
        _smtpOptions ?? LicensingSmtpOptions.RequireForHost();

    public static void Main(string[] args)
    {
        try
        {
            RunHost(args);
        }
        catch (Exception ex)
        {
            // Prints only the exception message, not the stack trace.
            Console.Error.WriteLine($"[Licensing] Startup failed: {ex.Message}");
            Environment.Exit(1);
        }
    }

    private static void RunHost(string[] args)
    {
        Console.WriteLine($"[Licensing] Startup {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        Console.WriteLine($"[Licensing] PID {Environment.ProcessId} | cwd {Directory.GetCurrentDirectory()}");
        Console.WriteLine($"[Licensing] BaseDirectory {AppContext.BaseDirectory}");

        var isProduction = MasterSecretConfiguration.IsProduction();
        MasterSecretConfiguration.Require(isProduction);

        Console.WriteLine("[Licensing] Validating SMTP / password-recovery configuration...");
        _smtpOptions = LicensingSmtpOptions.RequireForHost();
        foreach (var line in _smtpOptions.DescribeForOperatorLog())
            Console.WriteLine($"[Licensing]   {line}");
        Console.WriteLine("[Licensing] SMTP configuration OK");

        var connectionString = Utils.RequiredEnvironmentConfiguration.RequirePostgresConnection(
            "DBMS_CONNECTION",
            isProduction,
            developmentDefault: null);

        Console.WriteLine("[Licensing] Opening PostgreSQL...");
        DBAccess.OpenConnection(connectionString);
        Console.WriteLine("[Licensing] PostgreSQL schema ready");

        // Here the fallback URL is used only for this log line.
        var listenUrl = Environment.GetEnvironmentVariable("ASPNETCORE_URLS") ?? "http://localhost:5002";
        Console.WriteLine($"[Licensing] Kestrel starting on {listenUrl}");

        // Run blocks until the host shuts down, so the next line prints only afterwards.
        LicensingWebApplication
            .Build(args)
            .Run();

        Console.WriteLine("[Licensing] Kestrel stopped");
    }
}

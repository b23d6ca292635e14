/*
 * Renders the password recovery email as both HTML and plain text. BuildPasswordRecovery reads the
 * server clock through GetCodeValidityWindow and turns the window into countdown text and
 * progress-bar pixel widths. It then fills the content fragment's {{TOKEN}} placeholders and wraps
 * the result in the shared layout through RenderLayout. Template fragments are read from disk on
 * each call, while the two image data URIs are read once and kept in static fields. A missing
 * file, an empty image file or an unresolved placeholder raises InvalidOperationException.
 */
using System.Globalization;
using System.Net;

namespace Jalvivex.Licensing.Server.Email;

using System.Text;

/// <summary>
/// Builds Jalvivex-branded licensing email HTML from <c>Templates/*.html</c> and embeds
/// logo + clock icon as base64 data URIs (no network fetch; client machine clock is not read).
/// </summary>
internal static class JalvivexEmailTemplates
{
    /// <summary>
    /// Length of one code window. The countdown, the progress bar and the plain-text wording all
    /// derive from it, and windows align to multiples of this many Unix seconds.
    /// </summary>
    internal const int CodeWindowSeconds = 300;

    /// <summary>Pixel width of the code validity progress track.</summary>
    private const int ProgressTrackWidthPx = 520;

    /// <summary>
    /// Each stays null until its base64 file has been read successfully; a failed read leaves it
    /// null, so the next call tries again.
    /// </summary>
    private static string? _logoDataUri;
    private static string? _clockDataUri;

    internal static PasswordRecoveryEmailContent BuildPasswordRecovery(string code, string resetUrl)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("code is required", nameof(code));
        if (string.IsNullOrWhiteSpace(resetUrl))
            throw new ArgumentException("resetUrl is required", nameof(resetUrl));

        var window = GetCodeValidityWindow();
        // Maps the elapsed percentage onto the 520 px track and keeps at least 12 px on each side,
        // so neither bar segment disappears. For example, 50% gives 260 px elapsed and 260
        // remaining; 1% gives 5 px, raised to 12; 99% gives 515, lowered to 508.
        var elapsedPx = Math.Clamp(
            (int)Math.Round(ProgressTrackWidthPx * window.ProgressPercent / 100d,
                MidpointRounding.AwayFromZero),
            12,
            ProgressTrackWidthPx - 12);
        var remainingPx = ProgressTrackWidthPx - elapsedPx;

        // Values placed into HTML are encoded, while the data URI and the numbers go in as they
        // are. The plural suffix is empty only when exactly one second remains.
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["CODE"] = WebUtility.HtmlEncode(code),
            ["RESET_URL"] = WebUtility.HtmlEncode(resetUrl),
            ["SECONDS_REMAINING"] = window.SecondsRemaining.ToString(CultureInfo.InvariantCulture),
            ["SECONDS_REMAINING_PLURAL"] = window.SecondsRemaining == 1 ? "" : "s",
            ["CODE_WINDOW_SECONDS"] = CodeWindowSeconds.ToString(CultureInfo.InvariantCulture),
            ["EXPIRES_AT_UTC"] = WebUtility.HtmlEncode(window.ExpiresAtUtcDisplay),
            ["CLOCK_DATA_URI"] = LoadClockDataUri(),
            ["PROGRESS_TRACK_PX"] = ProgressTrackWidthPx.ToString(CultureInfo.InvariantCulture),
            ["PROGRESS_ELAPSED_PX"] = elapsedPx.ToString(CultureInfo.InvariantCulture),
            ["PROGRESS_REMAINING_PX"] = remainingPx.ToString(CultureInfo.InvariantCulture),
        };

        var content = ApplyTokens(LoadFragment("password-recovery-content.html"), tokens);
        // The preheader carries the raw code here and is HTML-encoded once inside RenderLayout.
        var html = RenderLayout(
            content,
            pageTitle: "Jalvivex password recovery",
            preheader: $"Your Jalvivex password recovery code is {code}. It refreshes in {window.SecondsRemaining} seconds.");
        // Uses the same window snapshot as the HTML, so both bodies state the same remaining
        // seconds and expiry; code and URL are not encoded in plain text.
        var plainText = BuildPasswordRecoveryPlainText(code, resetUrl, window.SecondsRemaining, window.ExpiresAtUtcDisplay);
        return new PasswordRecoveryEmailContent(html, plainText);
    }

    private static string BuildPasswordRecoveryPlainText(string code, string resetUrl, int secondsRemaining, string expiresAtUtc)
    {
        return "Jalvivex - password recovery\n\n"
               + "Your verification code: " + code + "\n\n"
               + $"This code changes every {CodeWindowSeconds} seconds. " +
               $"About {secondsRemaining} seconds remain in the current code (valid until {expiresAtUtc}).\n\n"
               + "Continue reset: " + resetUrl + "\n\n"
               + "- Jalvivex Licensing (automated message, do not reply)\n";
    }

    /// <summary>
    /// Time-based code valid for <see cref="CodeWindowSeconds"/>. Remaining seconds follow the
    /// <strong>server</strong> wall clock only (never the customer's computer clock).
    /// </summary>
    internal static (int SecondsRemaining, int ProgressPercent, int ProgressRemainingPercent, string ExpiresAtUtcDisplay)
        GetCodeValidityWindow()
    {
        var nowUtc = DateTimeOffset.UtcNow;
        var unixSeconds = nowUtc.ToUnixTimeSeconds();
        // Position inside the current window, counted from the Unix epoch so that all callers in
        // one window share the same edge. For example, Unix time 1000 gives 1000 % 300 = 100
        // seconds elapsed and 200 remaining.
        var elapsedInWindow = (int)(unixSeconds % CodeWindowSeconds);
        var secondsRemaining = CodeWindowSeconds - elapsedInWindow;
        if (secondsRemaining <= 0)
            secondsRemaining = CodeWindowSeconds;

        // Continuing the example, 100 / 300 is 33.3%, which rounds to 33 and leaves 67. Both
        // values are clamped to 1..99, so a bar never shows as fully empty or fully full.
        var progressPercent = (int)Math.Round(elapsedInWindow * 100.0 / CodeWindowSeconds,
            MidpointRounding.AwayFromZero);
        progressPercent = Math.Clamp(progressPercent, 1, 99);
        var progressRemainingPercent = 100 - progressPercent;
        progressRemainingPercent = Math.Clamp(progressRemainingPercent, 1, 99);

        // Taken from the same clock read as the window, so the expiry is the window edge.
        var expiresAt = nowUtc.AddSeconds(secondsRemaining);
        // Only the time of day is shown, so an expiry after midnight UTC appears without its date.
        var expiresAtUtc = expiresAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";

        return (secondsRemaining, progressPercent, progressRemainingPercent, expiresAtUtc);
    }

    private static string RenderLayout(string bodyContent, string pageTitle, string preheader)
    {
        // BODY_CONTENT is HTML that has already been rendered and goes in unencoded, while the
        // title and preheader are encoded. YEAR comes from the server's UTC clock.
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["BODY_CONTENT"] = bodyContent,
            ["PAGE_TITLE"] = WebUtility.HtmlEncode(pageTitle),
            ["PREHEADER"] = WebUtility.HtmlEncode(preheader),
            ["LOGO_DATA_URI"] = LoadLogoDataUri(),
            ["YEAR"] = DateTime.UtcNow.Year.ToString(CultureInfo.InvariantCulture),
        };

        return ApplyTokens(LoadFragment("jalvivex-email-layout.html"), tokens);
    }

    private static string LoadLogoDataUri()
    {
        if (_logoDataUri != null)
            return _logoDataUri;

        var path = Path.Combine(TemplatesRoot, "jalvivex-logo-base64.txt");
        if (!File.Exists(path))
        {
            throw new InvalidOperationException(
                "Email logo base64 file is missing: " + path +
                ". Regenerate per Email/Templates/README.md.");
        }

        var base64 = File.ReadAllText(path).Trim();
        if (string.IsNullOrEmpty(base64))
            throw new InvalidOperationException("Email logo base64 file is empty.");

        _logoDataUri = "data:image/png;base64," + base64;
        return _logoDataUri;
    }

    private static string LoadClockDataUri()
    {
        // Follows the same caching and failure rules as LoadLogoDataUri, applied to the clock icon
        // file.
        if (_clockDataUri != null)
            return _clockDataUri;

        var path = Path.Combine(TemplatesRoot, "jalvivex-clock-base64.txt");
        if (!File.Exists(path))
        {
            throw new InvalidOperationException(
                "Email clock icon base64 file is missing: " + path +
                ". Regenerate per Email/Templates/README.md.");
        }

        var base64 = File.ReadAllText(path).Trim();
        if (string.IsNullOrEmpty(base64))
            throw new InvalidOperationException("Email clock icon base64 file is empty.");

        _clockDataUri = "data:image/png;base64," + base64;
        return _clockDataUri;
    }

    private static string LoadFragment(string fileName)
    {
        var path = Path.Combine(TemplatesRoot, fileName);
        if (!File.Exists(path))
            throw new InvalidOperationException("Email template file is missing: " + path);

        // Nothing is cached here, so an edited template takes effect with the next email.
        return File.ReadAllText(path, Encoding.UTF8);
    }

    private static string ApplyTokens(string template, IReadOnlyDictionary<string, string> tokens)
    {
        var output = template;
        // Each key, wrapped in double braces, is replaced at every place it occurs, in the
        // dictionary's enumeration order.
        foreach (var (key, value) in tokens)
        {
            var placeholder = "{{" + key + "}}";
            output = output.Replace(placeholder, value, StringComparison.Ordinal);
        }

        // Any opening double brace left over fails the render, whether it comes from a placeholder
        // with no token or from a substituted value.
        if (output.Contains("{{", StringComparison.Ordinal))
            throw new InvalidOperationException("Email template has unresolved placeholders.");

        return output;
    }

    /// <summary>
    /// Resolved against the application base directory, not the working directory, so the templates
    /// must sit beside the binaries under Email/Templates.
    /// </summary>
    private static readonly string TemplatesRoot = Path.Combine(
        AppContext.BaseDirectory, "Email", "Templates");
}

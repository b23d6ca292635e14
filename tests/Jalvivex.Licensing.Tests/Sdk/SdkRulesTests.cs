/*
 * Checks stand-alone SDK and server rules with fixed inputs and no server. It covers the assertion
 * verifier's signature, subscription and time-window checks, the hub and client fingerprint
 * builders, the canonical signing text for assertions, the verification of server-signed
 * responses, and the validation of client options.
 */
using System.Text.Json;
using Jalvivex.Licensing.ClientSDK;
using Jalvivex.Licensing.Server;
using Models;

namespace Jalvivex.Licensing.Tests.Sdk;

public sealed class SdkRulesTests
{
    private static readonly DateTime Now = new(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData("inside-window", true)] // ValidFrom == now == ValidUntil: both ends inclusive
    [InlineData("open-ended", true)]
    [InlineData("null", false)]
    [InlineData("blank-signature", false)]
    [InlineData("no-subscription", false)]
    [InlineData("not-yet-valid", false)]
    [InlineData("expired", false)]
    public void Assertion_verifier_checks_signature_subscription_and_window(string @case, bool valid)
    {
        // One field is altered per case, and every other field stays inside a valid window at Now.
        var assertion = @case == "null" ? null : new LicenseAssertionDto
        {
            IdSubscription = @case == "no-subscription" ? Guid.Empty : Guid.NewGuid(),
            Signature = @case == "blank-signature" ? "  " : "sig",
            ValidFrom = @case == "not-yet-valid" ? Now.AddSeconds(1) : Now,
            ValidUntil = @case switch { "open-ended" => null, "expired" => Now.AddSeconds(-1), _ => Now }
        };
        var verifier = new LicenseAssertionVerifier();

        // Verify and VerifyOrThrow must agree. The throwing form reports a rejection as a
        // LicensingClientException with status 422.
        Assert.Equal(valid, verifier.Verify(assertion!, Now));
        var ex = Record.Exception(() => verifier.VerifyOrThrow(assertion!, Now));
        if (valid) Assert.Null(ex);
        else Assert.Equal(422, Assert.IsType<LicensingClientException>(ex).StatusCode);
    }

    [Theory]
    [InlineData("hub")]
    [InlineData("client")]
    public void Fingerprint_hashes_the_hostname_and_passes_the_other_hashes_through(string kind)
    {
        // Both builders take the same arguments, so the only difference they may show is Kind.
        var fingerprint = kind == "hub"
            ? MachineFingerprintBuilder.ForHub("linux-x64", "instance-1", "abc", "6.8", "cpu-hash", "board-hash")
            : MachineFingerprintBuilder.ForClient("linux-x64", "instance-1", "abc", "6.8", "cpu-hash", "board-hash");

        Assert.Equal((kind, 1), (fingerprint.Kind, fingerprint.SchemaVersion));
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", fingerprint.HostnameHash); // sha256("abc")
        // Platform, instance id, OS version and both hardware hashes are passed through unchanged;
        // only the hostname is hashed.
        Assert.Equal(("linux-x64", "instance-1", "6.8", "cpu-hash", "board-hash"),
            (fingerprint.Platform, fingerprint.ProductInstanceId, fingerprint.OsVersion, fingerprint.CpuIdHash, fingerprint.BoardIdHash));
    }

    [Fact]
    public void Signing_text_leaves_out_the_signature_and_covers_every_other_field()
    {
        var id = Guid.NewGuid();
        LicenseAssertionDto Make(string signature = "sig-A") => new()
        {
            IdSubscription = id, IdProduct = id, ProductSlug = "controlplane-dns", ValidFrom = Now, ValidUntil = Now.AddYears(1),
            Entitlements = new SubscriptionLicenseDto { LicenseLevel = "Pro", HubLicenses = 2 }, Signature = signature
        };
        var assertion = Make();

        var text = LicensingAssertionJsonSerializer.SerializeForSigning(assertion);

        Assert.Equal("sig-A", assertion.Signature);
        // The signature is written as an empty string rather than being left out, and the caller's
        // object keeps its own signature.
        Assert.Contains("\"signature\":\"\"", text);
        Assert.DoesNotContain("sig-A", text);
        // Two assertions that differ only in signature must produce identical signing text.
        Assert.Equal(text, LicensingAssertionJsonSerializer.SerializeForSigning(Make("sig-B")));
        // Each change touches one signed field, and each one must alter the text.
        var changes = new Action<LicenseAssertionDto>[]
        {
            a => a.ValidUntil = a.ValidUntil!.Value.AddSeconds(1), a => a.ValidFrom = a.ValidFrom.AddSeconds(1),
            a => a.IdSubscription = Guid.NewGuid(), a => a.ProductSlug = "controlplane-certificate",
            a => a.Entitlements!.HubLicenses = 3
        };
        foreach (var change in changes)
        {
            var changed = Make();
            change(changed);
            Assert.NotEqual(text, LicensingAssertionJsonSerializer.SerializeForSigning(changed));
        }
        // The signing text can be read back as an assertion. A JSON null is rejected with
        // JsonException rather than returned as null.
        Assert.Equal(assertion.ValidUntil, LicensingAssertionJsonSerializer.DeserializeAssertion(text).ValidUntil);
        Assert.Throws<JsonException>(() => LicensingAssertionJsonSerializer.DeserializeAssertion("null"));
    }

    [Theory]
    [InlineData("as-signed", true)]
    [InlineData("payload-changed", false)]
    [InlineData("issued-at-changed", false)]
    [InlineData("unknown-key", false)]
    [InlineData("other-alg", false)]
    public void Signed_response_verifies_only_as_the_server_signed_it(string change, bool accepted)
    {
        var id = Guid.NewGuid();
        // The response is signed in process. Each case then tampers with one part: payload,
        // timestamp, key id or algorithm name.
        var signed = LicensingSignedResponses.Sign(new BindLicenseResponse
        {
            IdSubscription = id, HubInstanceId = "hub-1", HubCredential = "cred-1", HubLicenses = 2,
            LicenseAssertion = new LicenseAssertionDto { IdSubscription = id, ProductSlug = "controlplane-dns", ValidFrom = Now, Signature = "sig" }
        });
        switch (change)
        {
            case "payload-changed": signed.Payload!.HubLicenses = 3; break;
            case "issued-at-changed": signed.IssuedAtUtc = signed.IssuedAtUtc.AddSeconds(1); break;
            case "unknown-key": signed.KeyId = "other-key"; break;
            case "other-alg": signed.Alg = "ECDSA_P256_SHA256"; break;
        }

        // Any tampering must make verification throw a LicensingClientException, while the
        // untouched response passes.
        var ex = Record.Exception(() => LicensorSignatureVerifier.VerifyOrThrow(signed));

        if (accepted) Assert.Null(ex);
        else Assert.IsType<LicensingClientException>(ex);
    }

    [Theory]
    [InlineData("https://licensing.example/", 30, true)]
    [InlineData("  ", 30, false)]
    [InlineData("licensing.example/api", 30, false)]
    [InlineData("https://licensing.example/", 0, false)]
    public void Client_options_need_an_absolute_url_and_a_positive_timeout(string baseUrl, int timeoutSeconds, bool valid)
    {
        // Validate needs an absolute BaseUrl and a timeout above zero. A blank URL, a relative URL
        // or a 0 s timeout throws InvalidOperationException.
        var options = new LicensingClientOptions { BaseUrl = baseUrl, RequestTimeout = TimeSpan.FromSeconds(timeoutSeconds) };

        var ex = Record.Exception(options.Validate);

        if (valid) Assert.Null(ex);
        else Assert.IsType<InvalidOperationException>(ex);
    }
}

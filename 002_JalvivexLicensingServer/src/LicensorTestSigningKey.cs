using System.Security.Cryptography;

namespace Jalvivex.Licensing.Server;

/// <summary>
/// Test signing key (key id "test-2026-05") for signed responses. Its public half is the
/// "test-2026-05" entry the client SDK trusts; it is not a production key.
/// </summary>
internal static class LicensorTestSigningKey
{
    private const string Pkcs8PrivateKeyBase64 =
        "MIG2AgEAMBAGByqGSM49AgEGBSuBBAAiBIGeMIGbAgEBBDBpX7UQ1igYMamlTBgk1LVJ4EBb7LZ26sGcbVGJ3vFuLWWWdL/ytujm+Gx+8u2GyjChZANiAASrrT304dsJRxcaoc8WxD3swIMMTIPlH9Rce4JSjy0uNlyRUrhazo9gDxwBxOt5akToXxqfQAIzicIOAALMAd87G+MqI49omuSWIXdefZkH70hv+E6kayLg3BrTSfkjiVc=";

    internal static ECDsa CreatePrivateKey()
    {
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(Pkcs8PrivateKeyBase64), out _);
        return key;
    }
}

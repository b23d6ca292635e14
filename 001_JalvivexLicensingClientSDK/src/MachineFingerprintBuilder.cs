/*
 * Builds machine fingerprint DTOs for hubs and software clients and offers the SHA-256 helper they
 * use. Both public builders feed one private Build method and differ only in the kind string they
 * pass, "hub" or "client". The hostname is hashed before it is stored. CPU and board identifiers
 * are stored exactly as the caller supplies them, so callers must hash those themselves, for
 * example with Sha256Hex.
 */
using Models;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Jalvivex.Licensing.ClientSDK;

public static class MachineFingerprintBuilder
{
    /// <summary>
    /// Builds a machine fingerprint for a hub.
    /// </summary>
    public static MachineFingerprintDto ForHub(
        string platform,
        string productInstanceId,
        string hostname,
        string osVersion,
        string? cpuIdHash = null,
        string? boardIdHash = null) =>
        Build(platform, productInstanceId, hostname, osVersion, "hub", cpuIdHash, boardIdHash);

    /// <summary>
    /// Builds a machine fingerprint for a software client.
    /// </summary>
    public static MachineFingerprintDto ForClient(
        string platform,
        string productInstanceId,
        string hostname,
        string osVersion,
        string? cpuIdHash = null,
        string? boardIdHash = null) =>
        Build(platform, productInstanceId, hostname, osVersion, "client", cpuIdHash, boardIdHash);

    /// <summary>
    /// Computes the lowercase SHA-256 hex hash of a UTF-8 string value.
    /// </summary>
    public static string Sha256Hex(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// SchemaVersion is fixed at 1. Platform, product instance id and OS version are stored
    /// unchanged. HostnameHash is always 64 lowercase hex characters, since SHA-256 yields 32
    /// bytes; the same hostname therefore always gives the same hash.
    /// </summary>
    private static MachineFingerprintDto Build(
        string platform,
        string productInstanceId,
        string hostname,
        string osVersion,
        string kind,
        string? cpuIdHash,
        string? boardIdHash) =>
        new()
        {
            SchemaVersion = 1,
            Platform = platform,
            ProductInstanceId = productInstanceId,
            HostnameHash = Sha256Hex(hostname),
            OsVersion = osVersion,
            Kind = kind,
            CpuIdHash = cpuIdHash,
            BoardIdHash = boardIdHash
        };
}

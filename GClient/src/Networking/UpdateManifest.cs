/*
 * Immutable record holding an update's version, minimum version, URL, SHA-256, size and notes.
 */
namespace GClient.Networking;

public sealed record UpdateManifest(
    string Version,
    string MinVersion,
    string Url,
    string Sha256,
    long Size,
    string Notes);

/*
 * Holds one server's name, IP, port and player count as a value-equal record.
 */
namespace GClient.Networking;

public sealed record ServerEntry(string Name, string Ip, int Port, int Players);

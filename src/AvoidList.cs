using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace ServerRepicker;

/// <summary>
/// The game server IPs to avoid, one a line in a file the player can edit. Each change is written
/// back at once, so the list survives a crash of the game.
/// </summary>
internal sealed class AvoidList
{
    private readonly string path;
    private readonly Action<string> warn;
    // A list, not a set, so the file and the menu keep the order in which servers were added.
    private readonly List<string> ips = new();

    /// <summary>
    /// A missing file is an empty list. Lines that are not IPs are reported and skipped, so one
    /// typo does not lose the rest of the list.
    /// </summary>
    internal AvoidList(string path, Action<string> warn)
    {
        this.path = path;
        this.warn = warn;
        if (!File.Exists(path))
            return;

        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            warn($"Could not read the avoid list {path}: {exception.Message}");
            return;
        }

        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            if (TryGetIp(line, out var ip))
            {
                if (!ips.Contains(ip))
                    ips.Add(ip);
            }
            else
                warn($"Skipped line {index + 1} of {path}: \"{line}\" is not an IP address.");
        }
    }

    internal IReadOnlyList<string> Entries => ips;

    /// <summary>
    /// Accepts an IP literal, bare or with a port. An IPv4-mapped IPv6 address gives its IPv4 form,
    /// the form kept in the list. Host names and addresses with a scheme give false.
    /// </summary>
    internal static bool TryGetIp(string address, out string ip)
    {
        ip = null;
        if (address == null || !IPEndPoint.TryParse(address, out var endpoint))
            return false;
        var parsed = endpoint.Address;
        ip = (parsed.IsIPv4MappedToIPv6 ? parsed.MapToIPv4() : parsed).ToString();
        return true;
    }

    internal bool Contains(string ip) => ips.Contains(ip);

    internal bool HasEntries() => ips.Count > 0;

    /// <summary>
    /// False when already listed. A failed write is reported, and the address stays listed for this
    /// run.
    /// </summary>
    internal bool Add(string ip)
    {
        if (ips.Contains(ip))
            return false;
        ips.Add(ip);
        Save();
        return true;
    }

    internal bool Remove(string ip)
    {
        if (!ips.Remove(ip))
            return false;
        Save();
        return true;
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, ips);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            warn($"Could not write the avoid list {path}: {exception.Message}");
        }
    }
}

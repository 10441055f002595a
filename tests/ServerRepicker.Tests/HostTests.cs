/*
 * Drives the example host the way a person would, by typing script lines, and checks the printed
 * log and the avoid-list file in a per-test temporary config folder. Each test starts a host over
 * a prepared list, plays lines through Run, and reads back what was written. Console output is
 * redirected for the whole test and restored in Dispose. Parallel runs are switched off because
 * the tests share Console.Out and static stub state such as the clock, the menu buttons and the
 * networking client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ServerRepicker;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServerRepicker.Tests;

/// <summary>Each job runs through the example host, on the lines a person would type.</summary>
public sealed class HostTests : IDisposable
{
    private const string Hosting = "servers 127.0.0.2:5056 127.0.0.3:5056\ncreate pun r1\ncreate voice r1_voice_\n";
    /// <summary>
    /// Voice actor 5 is tied to pun actor 3 by pun=3. It goes inactive and returns 3 s later.
    /// </summary>
    private const string VoiceReturn = "event pun join 3\nevent voice join 5 pun=3\nevent voice leave 5 inactive\nwait 3\nevent voice join 5 pun=3\n";

    private readonly string config = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter output = new();
    private readonly TextWriter console = Console.Out;
    private Host host;

    private string ListFile => Path.Combine(config, "ServerRepicker", "avoid-ips.txt");
    private string Listed => File.Exists(ListFile) ? File.ReadAllText(ListFile) : "";

    /// <summary>
    /// The list is written and output redirected before the host exists, so the plug-in's start-up
    /// lines are captured.
    /// </summary>
    private Host Start(string avoided)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ListFile));
        File.WriteAllText(ListFile, avoided);
        Console.SetOut(output);
        return host = new Host(config);
    }

    /// <summary>
    /// The returned log covers everything printed since Start, not just this script.
    /// </summary>
    private string Play(string script)
    {
        foreach (var line in script.Split('\n'))
            host.Run(line);
        return output.ToString();
    }

    public void Dispose()
    {
        host?.Dispose();
        Console.SetOut(console);
        Directory.Delete(config, true);
    }

    [Fact]
    public void LoadsTheListAndHooksUntilDestroyed()
    {
        Start("127.0.0.2\n# a comment\nnot an address\n");
        Play("servers 127.0.0.2:5056 127.0.0.3:5056\ncreate pun r1");
        host.Dispose();
        var log = Play("servers 127.0.0.2:5056\ncreate pun r2");
        Assert.Contains("[Warning:ServerRepicker] Skipped line 3 of", log);
        Assert.Contains("ServerRepicker is ready.", log);
        Assert.Contains("pun joined r1 on 127.0.0.3:5056", log);
        Assert.Contains("pun joined r2 on 127.0.0.2:5056", log);
    }

    [Fact]
    public void AvoidListRules()
    {
        // Ports and brackets are stripped and an IPv4-mapped IPv6 address comes back as plain
        // IPv4. A host name or a URL is rejected.
        foreach (var (address, ip) in new[] { ("192.0.2.1", "192.0.2.1"), ("192.0.2.1:5056", "192.0.2.1"),
                     ("::1", "::1"), ("[::1]:5056", "::1"), ("[::ffff:192.0.2.1]:5056", "192.0.2.1") })
            Assert.True(AvoidList.TryGetIp(address, out var parsed) && parsed == ip, address);
        Assert.False(AvoidList.TryGetIp("localhost:5056", out _));
        Assert.False(AvoidList.TryGetIp("net.tcp://192.0.2.1:5056", out _));

        var warnings = new List<string>();
        // Add reports true only for a new entry, and a fresh AvoidList reads back what was saved.
        var list = new AvoidList(ListFile, warnings.Add);
        Assert.True(list.Add("192.0.2.1"));
        Assert.False(list.Add("192.0.2.1"));
        Assert.True(new AvoidList(ListFile, warnings.Add).Contains("192.0.2.1"));
        Assert.Empty(warnings);
    }

    [Fact]
    public void AvoidedServerIsAskedAgain()
    {
        Start("127.0.0.2\n");
        Assert.Contains("pun joined r1 on 127.0.0.3:5056", Play("servers 127.0.0.2:5056 127.0.0.3:5056\ncreate pun r1"));
    }

    [Fact]
    public void HostNameOfAvoidedAddressesIsAskedAgain()
    {
        Start("127.0.0.1\n::1\n");
        Assert.Contains("pun joined r1 on 127.0.0.3:5056", Play("servers localhost:5056 127.0.0.3:5056\ncreate pun r1"));
    }

    [Fact]
    public void JoinCompletesWhenEveryServerIsAvoided()
    {
        Start("127.0.0.2\n127.0.0.3\n");
        Assert.Contains("pun joined r1 on", Play("servers 127.0.0.2:5056 127.0.0.3:5056\ncreate pun r1"));
    }

    [Fact]
    public void MenuListsRemovesAndAddsServers()
    {
        Start("127.0.0.2\n127.0.0.4\n");
        // Opens the list page (showing .2 and .4), removes .2, joins on .3, then avoids the
        // current server. The file should end as .4 then .3.
        var page = Play("menu\nclick Avoided Servers\nclick 127.0.0.2\nservers 127.0.0.3:5056\ncreate pun r1\nclick Avoided Servers\nclick Avoid This Server");
        Assert.Contains("  127.0.0.2\n  127.0.0.4\n", page.ReplaceLineEndings("\n"));
        Assert.Equal("127.0.0.4\n127.0.0.3\n", Listed.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void SilentJoinIsRecorded()
    {
        Start("");
        // Actor 2 joins, sends nothing for 7 s and leaves.
        Play(Hosting + "event pun join 2\nwait 7\nevent pun leave 2");
        Assert.Contains("127.0.0.2", Listed);
    }

    [Fact]
    public void VoiceInactiveAndBackIsRecordedAfterTheWait()
    {
        Start("");
        Play(Hosting + VoiceReturn + "wait 11");
        Assert.Contains("127.0.0.3", Listed);
    }

    [Fact]
    public void TimeoutIsRecorded()
    {
        Start("");
        Play(Hosting + "timeout pun");
        Assert.Contains("127.0.0.2", Listed);
    }

    [Fact]
    public void LostStreamIsRecordedButNotKickedOrLateLeaves()
    {
        Start("");
        // Actor 2 is kicked and actor 3 leaves only after 20 s, so neither should be recorded.
        Play(Hosting + "event pun join 2\nevent pun join 3\nkick 2\nwait 7\nevent pun leave 2\nwait 13\nevent pun leave 3");
        Assert.Equal("", Listed);
        Play("event pun join 4\nevent pun data 4\nwait 0.5\nevent pun data 4\nwait 0.5\nevent pun data 4\nwait 7\nevent pun leave 4");
        Assert.Contains("127.0.0.2", Listed);
    }

    [Fact]
    public void FrameStallSuspendsJudgement()
    {
        Start("");
        Play(Hosting + "event pun join 2\nwait 7");
        // Moving the clock outside Frame acts like a 3 s stall between frames.
        Time.realtimeSinceStartupAsDouble += 3;
        Play("event pun leave 2");
        Assert.Equal("", Listed);
    }

    [Fact]
    public void PunDepartureCancelsVoiceDecision()
    {
        Start("");
        // Pun actor 3 leaving before the 11 s wait should cancel the pending voice verdict.
        Play(Hosting + VoiceReturn + "event pun leave 3\nwait 11");
        Assert.Equal("", Listed);
    }
}

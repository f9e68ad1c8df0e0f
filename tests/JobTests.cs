/*
 * Runs the plugin through its jobs, each test in a fresh temporary game folder. These jobs are
 * hashing plugin files into the list and hash file, and keeping both current as files change. They
 * also cover clients sending their list and the server judging it against its own regulation.
 * Further tests cover reports from clients, commands from the server, the handshake and the status
 * poll's time window. Outgoing messages are checked through ZNet.Sent, and logs through the
 * captured console output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MessageSender;
using OdinsWatch;
using ServerStatus;
using UnityEngine;
using Xunit;
using Sync = FileHashSync.FileHashSync;

// Each test starts the plugin as the example does, in a game folder of its own. The plugin's state
// is static, so the tests stay in this one class, which runs them one at a time.
public class JobTests : IDisposable
{
    /// <summary>
    /// The tests write files holding "a", "b" and "c" and expect these hash strings for them.
    /// </summary>
    private const string A = "0CC175B9C0F1B6A831C399E269772661", B = "92EB5FFEE6AE2FEC3AD71C777531578F", C = "4A8A08F09D37B73795649038408B5F33";
    private readonly string plugins;
    /// <summary>
    /// Console output is captured here for the asserts; the original writer is restored in Dispose.
    /// </summary>
    private readonly StringWriter output = new StringWriter();
    private readonly TextWriter console = Console.Out;
    private Main plugin;

    /// <summary>
    /// Setting the current directory makes the plugin's relative paths, such as
    /// BepInEx/config/hashes.txt, land in this test's folder.
    /// </summary>
    public JobTests()
    {
        // Old game folders are kept: their watchers still run, on paths relative to this one.
        string game = Directory.CreateTempSubdirectory("game").FullName;
        plugins = Path.Combine(game, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        Directory.SetCurrentDirectory(game);
        Console.SetOut(output);
        // Static state is reset for each test: an empty list, a full scan due on the next apply,
        // no pending change, and the poll's warning not yet shown. ZNet.instance is nulled so
        // Update returns early until Start builds a network.
        Sync.fileHashes.Clear();
        Sync.needsFullScan = true;
        Sync.hashesChanged = false;
        // Reflection is needed because warningShown is private.
        typeof(VipStatusMonitor).GetField("warningShown", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        ZNet.instance = null;
        ZNet.Sent.Clear();
    }

    public void Dispose() => Console.SetOut(console);

    private string Output => output.ToString();

    private void Write(string file, string text)
    {
        // Subfolders such as sub/skip are created first, since WriteAllText does not create them.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(plugins, file)));
        File.WriteAllText(Path.Combine(plugins, file), text);
    }

    // Awake with these settings (key, value, ...), then the game in its role and one frame.
    private ZNet Start(bool server, params string[] settings)
    {
        plugin = new Main();
        plugin.SendMessage("Awake");
        // Settings come in key and value pairs. They are set before the network exists, so the
        // first frame's ApplySettings already sees them.
        for (int i = 0; i < settings.Length; i += 2)
        {
            plugin.Config[settings[i]].SetSerializedValue(settings[i + 1]);
        }
        // The ZNet constructor also sets ZNet.instance and a new ZRoutedRpc.instance.
        var net = new ZNet(server);
        if (!server)
        {
            Player.m_localPlayer = new Player("Bob");
            // A client's only peer is "server", with uid 1.
            net.Connect("server", "");
        }
        plugin.RunFrame();
        return net;
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds, then asserts, so a timeout fails the
    /// test instead of hanging it.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++)
        {
            Thread.Sleep(50);
        }
        Assert.True(done());
    }

    private static ZPackage Text(string text)
    {
        var package = new ZPackage();
        package.Write(text);
        return package;
    }

    // A hash list in the form RpcMessenger.SerializeHashDictionary sends it, and back.
    private static ZPackage Hashes(Dictionary<string, string> hashes)
    {
        var list = new ZPackage();
        list.Write(hashes.Count);
        foreach (var pair in hashes)
        {
            list.Write(pair.Key);
            list.Write(pair.Value);
        }
        var package = new ZPackage();
        package.Write(list.GetArray());
        return package;
    }

    private static Dictionary<string, string> Read(ZPackage package)
    {
        var list = new ZPackage(package.ReadByteArray());
        // ToDictionary calls the key selector before the value selector for each item, so the
        // reads follow the key-then-value order of writing.
        return Enumerable.Range(0, list.ReadInt()).ToDictionary(_ => list.ReadString(), _ => list.ReadString());
    }

    /// <summary>
    /// Each message's arguments are joined with ", "; a package shows as its values joined by " |
    /// ".
    /// </summary>
    private static string[] SentTo(string target, string method) =>
        ZNet.Sent.Where(sent => sent.Target == target && sent.Method == method).Select(sent => string.Join(", ", sent.Args)).ToArray();

    // Read under the list's lock, which the plugin holds while it writes the file.
    private static string[] HashFile()
    {
        lock (Sync.fileHashes)
        {
            // The ordinal sort puts "My Mod/c.dll" before "a.dll", since uppercase letters sort
            // before lowercase ones.
            return File.ReadAllLines("BepInEx/config/hashes.txt").OrderBy(line => line, StringComparer.Ordinal).ToArray();
        }
    }

    [Fact]
    public void Start_JoinsTheParts_AndShowsDebugLinesOnlyWhileTheSettingIsOn()
    {
        Start(true);
        Log.Logger.LogDebug("quiet");
        // The debug setting is switched after startup, so only the second debug line may appear.
        plugin.Config["uG7Q0IE6N"].SetSerializedValue("true");
        Log.Logger.LogDebug("loud");

        Assert.Contains("[Info] [OdinsWatch] Registered Routed RPCs", Output);
        Assert.DoesNotContain("quiet", Output);
        Assert.Contains("[Info] [OdinsWatch] loud", Output);
    }

    [Fact]
    public void Hashing_WithEmptySettings_HashesEveryFile_IntoTheHashFile()
    {
        Write("a.dll", "a");
        Write("sub/b.dll", "b");
        Write("My Mod/c.dll", "c");
        Write("held.dll", "h");
        // Another writer holds held.dll: it is skipped with a warning, and the rest is hashed.
        using (new FileStream(Path.Combine(plugins, "held.dll"), FileMode.Open, FileAccess.Write, FileShare.None))
        {
            Start(true);
            // The warning names the file by a relative path with forward slashes.
            WaitFor(() => Output.Contains("[Warning] [OdinsWatch] Could not hash BepInEx/plugins/held.dll"));
        }

        // After the lock is released, held.dll still stays out of the file.
        WaitFor(() => HashFile().Length == 3);
        Assert.Equal(new[] { $"My Mod/c.dll;{C}", $"a.dll;{A}", $"sub/b.dll;{B}" }, HashFile());
    }

    [Fact]
    public void Hashing_WithTheSettingsSet_HashesOnlyTheSelectedFiles()
    {
        foreach (string file in new[] { "a.dll", "other/a.dll", "sub/skip/a.dll", "sub/n.dll", "sub/m.dll" })
        {
            Write(file, "a");
        }
        Write("sub/b.dll", "b");
        // In this example, SyncFolders "sub" drops a.dll and other/a.dll, and the pattern
        // "sub/skip" drops sub/skip/a.dll. NoSyncFiles drops sub/n.dll and sub/m.dll by name, so
        // only sub/b.dll is left.
        Start(true, "NoSyncPatterns", "sub/skip", "NoSyncFiles", "n.dll,m.dll", "SyncFolders", "sub");

        WaitFor(() => Sync.fileHashes.Count > 0);
        Assert.Equal(new[] { $"sub/b.dll;{B}" }, HashFile());
    }

    [Fact]
    public void Hashing_WithFileSyncOff_HashesNothing()
    {
        Write("a.dll", "a");
        Start(true, "EnableFileSync", "false");

        Assert.Empty(Sync.fileHashes);
    }

    [Fact]
    public void FileChanges_KeepTheListAndTheHashFileCurrent()
    {
        Write("a.dll", "a");
        Start(true);
        WaitFor(() => Sync.fileHashes.Count == 1);

        Write("new.dll", "b");
        WaitFor(() => Sync.fileHashes.GetValueOrDefault("new.dll") == B);
        Write("a.dll", "c");
        WaitFor(() => Sync.fileHashes["a.dll"] == C);
        // The flag is cleared before the move, so the rename is shown to set it again.
        Sync.hashesChanged = false;
        File.Move(Path.Combine(plugins, "new.dll"), Path.Combine(plugins, "moved.dll"));
        WaitFor(() => Sync.fileHashes.ContainsKey("moved.dll") && !Sync.fileHashes.ContainsKey("new.dll"));
        lock (Sync.fileHashes)
        {
            Assert.True(Sync.hashesChanged);
        }
        File.Delete(Path.Combine(plugins, "a.dll"));
        WaitFor(() => !Sync.fileHashes.ContainsKey("a.dll"));

        // After the add, change, rename and delete, only the renamed file remains, with the hash
        // of its content "b".
        Assert.Equal(new[] { $"moved.dll;{B}" }, HashFile());
    }

    [Fact]
    public void ASettingChange_DropsTheListAndHashesAgain()
    {
        Write("a.dll", "a");
        Write("b.dll", "b");
        Start(true);
        WaitFor(() => Sync.fileHashes.Count == 2);

        // A runtime change to one setting is enough to drop a.dll and hash again.
        plugin.Config["NoSyncFiles"].SetSerializedValue("a.dll");

        WaitFor(() => Sync.fileHashes.Count == 1);
        Assert.Equal(B, Sync.fileHashes["b.dll"]);
        Assert.True(Sync.hashesChanged);
    }

    [Fact]
    public void AClient_SendsItsList_OnConnecting_AndAfterAChange()
    {
        Write("a.dll", "a");
        Start(false);
        // Hashes go to the server as a routed "Disconnect" message; the first frame sends one,
        // already holding a.dll.
        Assert.Single(ZNet.Sent, sent => sent.Method == "Disconnect");

        Write("b.dll", "b");
        WaitFor(() =>
        {
            // Frames run inside the wait because the list is only sent from Update.
            plugin.RunFrame();
            return ZNet.Sent.Count(sent => sent.Method == "Disconnect") > 1;
        });

        var sends = ZNet.Sent.Where(sent => sent.Target == "server" && sent.Method == "Disconnect").Select(sent => Read((ZPackage)sent.Args[0])).ToList();
        Assert.Equal(new Dictionary<string, string> { ["a.dll"] = A }, sends[0]);
        Assert.Equal(new Dictionary<string, string> { ["a.dll"] = A, ["b.dll"] = B }, sends.Last());
    }

    [Fact]
    public void TheServer_AcceptsAMatchingList_AndKicksAndShoutsOnADifferingOne()
    {
        Write("a.dll", "a");
        Write("b.dll", "b");
        Write("free.dll", "c");
        // Here free.dll is dropped for clients, so Ann's a.dll and b.dll match. Bob lacks b.dll
        // and has x.dll, and Cid's b.dll has another hash, which is reported as missing. Bob is
        // kicked under the default action.
        ZNet net = Start(true, "Regulation", "client:free.dll");
        WaitFor(() => Sync.fileHashes.Count == 3);
        long ann = net.Connect("Ann", "").m_uid, bob = net.Connect("Bob", "").m_uid, cid = net.Connect("Cid", "").m_uid;

        ZRoutedRpc.instance.Receive(ann, "Disconnect", Hashes(new Dictionary<string, string> { ["a.dll"] = A, ["b.dll"] = B }));
        ZRoutedRpc.instance.Receive(bob, "Disconnect", Hashes(new Dictionary<string, string> { ["a.dll"] = A, ["x.dll"] = B }));
        ZRoutedRpc.instance.Receive(cid, "Disconnect", Hashes(new Dictionary<string, string> { ["a.dll"] = A, ["b.dll"] = C }));

        Assert.Equal(new[] { "accepted" }, SentTo("Ann", "RequestDisconnect"));
        Assert.Equal(new[] { "extra-x.dll", "missing-b.dll" }, SentTo("Bob", "RequestDisconnect"));
        Assert.Equal(new[] { "missing-b.dll" }, SentTo("Cid", "RequestDisconnect"));
        Assert.Equal(new[] { "NormalDisconnect" }, SentTo("Bob", "RequestRestart"));
        Assert.Contains("Kicked Bob", Output);
        Assert.DoesNotContain("Kicked Ann", Output);
        Assert.Contains(SentTo("everybody", "ChatMessage"), shout => shout.Contains("Bob's</color> cheating files"));
    }

    [Fact]
    public void TheRegulation_DropsFilesForEveryClient_ForSteamClients_AndForOnePlayer_UnlessAnEntryIsMalformed()
    {
        // FilterByRegulation is static, so a bare network with two peers is enough; Ann's socket
        // host is "Steam".
        var net = new ZNet(true);
        long ann = net.Connect("Ann", "Steam").m_uid, bob = net.Connect("Bob", "").m_uid;
        var hashes = new[] { "a.dll", "s.dll", "b.dll", "k.dll" }.ToDictionary(file => file, file => A);
        string regulation = "client:a.dll;client/steam:s.dll;Bob:b.dll,k.dll";

        // For Ann, the client entry drops a.dll and the client/steam entry drops s.dll. For Bob,
        // the client entry drops a.dll and his own entry drops b.dll and k.dll.
        Assert.Equal(new[] { "b.dll", "k.dll" }, Sync.FilterByRegulation(ann, regulation, hashes).Keys);
        Assert.Equal(new[] { "s.dll" }, Sync.FilterByRegulation(bob, regulation, hashes).Keys);
        // The entry "b.dll" has no colon, so nothing is filtered; the input dictionary stays
        // unchanged either way.
        Assert.Equal(4, Sync.FilterByRegulation(bob, "client:a.dll;b.dll", hashes).Count);
        Assert.Equal(4, hashes.Count);
    }

    [Fact]
    public void AClient_LogsAcceptedAsInfo_AndAnythingElseAsAWarning()
    {
        Start(false);

        // Messages from uid 1 come from the server, as seen by a client.
        ZRoutedRpc.instance.Receive(1L, "RequestDisconnect", Text("accepted"));
        ZRoutedRpc.instance.Receive(1L, "RequestDisconnect", Text("missing-a.dll"));

        Assert.Contains("[Info] [OdinsWatch] accepted", Output);
        Assert.Contains("[Warning] [OdinsWatch] missing-a.dll", Output);
    }

    [Fact]
    public void TheServer_ActsOnAViolation_AndOnADetection()
    {
        ZNet net = Start(true, "DetectionAction", "2");
        long bob = net.Connect("Bob", "").m_uid, ann = net.Connect("Ann", "").m_uid;

        // A report is its kind and reason separated by a newline. The violation answers "Restart"
        // and kicks; the detection answers "NormalDisconnect" and bans under setting 2.
        ZRoutedRpc.instance.Receive(bob, "ValidatingChecksum", Text("Violation\nspeed"));
        ZRoutedRpc.instance.Receive(ann, "ValidatingChecksum", Text("Detection\nesp"));

        Assert.Contains("[Warning] Player Bob reported: speed", Output);
        Assert.Contains("[Error] Player Ann detected: esp", Output);
        Assert.Equal(new[] { "Restart" }, SentTo("Bob", "RequestRestart"));
        Assert.Equal(new[] { "NormalDisconnect" }, SentTo("Ann", "RequestRestart"));
        Assert.Contains("Kicked Bob", Output);
        Assert.Contains("Banned Ann", Output);
        string[] shouts = SentTo("everybody", "ChatMessage");
        Assert.Contains("<color=white>Bob</color> <color=red>was flagged</color>", shouts[0]);
        Assert.Contains("<color=white>Ann</color> was flagged for esp", shouts[1]);
    }

    [Fact]
    public void AClient_SendsTheSameReportAgainOnlyAfterTheInterval()
    {
        Start(false);

        // The repeated report is sent only once; the different one still goes out.
        RpcMessenger.SendDataToServer("Violation\nspeed");
        RpcMessenger.SendDataToServer("Violation\nspeed");
        RpcMessenger.SendDataToServer("Detection\nesp");

        Assert.Equal(new[] { "Violation\nspeed", "Detection\nesp" }, SentTo("server", "ValidatingChecksum"));
    }

    [Fact]
    public void AClient_ShowsTheServersCommand_AndQuitsOnRestart()
    {
        Start(false);
        int quits = 0;
        Action quit = () => quits++;
        Application.quitting += quit;

        // "NormalDisconnect" only shows a message, while "Restart" also calls Application.Quit.
        // The handler is removed so the static event holds no leftover.
        ZRoutedRpc.instance.Receive(1L, "RequestRestart", Text("NormalDisconnect"));
        Assert.Equal(0, quits);
        ZRoutedRpc.instance.Receive(1L, "RequestRestart", Text("Restart"));
        Application.quitting -= quit;

        Assert.Contains("Bob sees (Center): Getting disconnected by the server!", Output);
        Assert.Contains("Bob sees (Center): Getting restarted by the server!", Output);
        Assert.Equal(1, quits);
    }

    [Fact]
    public void TheHandshake_VerifiesTheWhitelistedPeer_AndAnswersAnyOtherSoTheOtherSideCanReadIt()
    {
        ZNet net = Start(true, "uG7Q0IE6N", "true");
        ZNetPeer cid = net.Connect("Cid", "");
        // A second frame is needed to register Cid's per-peer RPCs, since it connected after the
        // first.
        plugin.RunFrame();

        cid.m_rpc.Receive("ValidatingChecksum", Text("BigBrotherWhitelist"));
        cid.m_rpc.Receive("ValidatingChecksum", Text("1.0"));

        Assert.Contains(cid.m_rpc, RpcMessenger.VerifiedRpcs);
        var answer = ZNet.Sent.Single(sent => sent.Target == "Cid" && sent.Method == "MessageReceived");
        // The answer is fed back through CheckResult, as the other side would read it.
        RpcMessenger.CheckResult(cid.m_rpc, (ZPackage)answer.Args[0]);
        Assert.Contains("Recived Client checksum 3", Output);
    }

    [Fact]
    public void TheStatsPoll_WarnsOnceWithoutSettings_LogsTheRefusedRequest_AndPausesOutsideTheWindow()
    {
        ZNet net = Start(true);
        plugin.RunFrame();
        plugin.Config["tAMoLjsJL"].SetSerializedValue("1");
        plugin.Config["yVrIqqRyr"].SetSerializedValue("2");
        // Both settings are set, then five frames run; the request fails at once, and the error
        // appears once.
        for (int i = 0; i < 5; i++)
        {
            plugin.RunFrame();
        }
        Assert.Single(Output.Split('\n'), line => line.Contains("[Warning] [OdinsWatch] You do not have a dedicated server"));
        Assert.Single(Output.Split('\n'), line => line.Contains("[Error] [OdinsWatch] Error fetching stats data: Cannot connect"));

        DateTime start = VipStatusMonitor.startTime;
        // With the start time two days back and no extended tier, the one-day window is over. The
        // violation gets the paused shout instead of a kick, and the finally block restores the
        // start time.
        VipStatusMonitor.startTime = DateTime.UtcNow.AddDays(-2);
        try
        {
            ZRoutedRpc.instance.Receive(net.Connect("Bob", "").m_uid, "ValidatingChecksum", Text("Violation\nspeed"));
        }
        finally
        {
            VipStatusMonitor.startTime = start;
        }
        Assert.Contains("Validation is paused right now.", SentTo("everybody", "ChatMessage").Single());
        Assert.DoesNotContain("Kicked", Output);
    }

    [Fact]
    public void TheAllowedWindow_IsADayWithoutTheExtendedTier_AndSetByTheLevelWithIt()
    {
        DateTime start = VipStatusMonitor.startTime;
        // Without the extended tier, the window is one day at any level. With it, level 0 allows
        // three days, level 1 fifteen days, and level 2 still passes at 365 days, while level 3 is
        // outside even at day 0.
        bool Within(double daysAgo, bool extended, int level)
        {
            VipStatusMonitor.startTime = DateTime.UtcNow.AddDays(-daysAgo);
            VipStatusMonitor.isExtendedMode = extended;
            VipStatusMonitor.statusLevel = level;
            return VipStatusMonitor.IsWithinAllowedWindow();
        }
        try
        {
            Assert.True(Within(0.9, false, 2));
            Assert.False(Within(1.1, false, 2));
            Assert.True(Within(2.9, true, 0));
            Assert.False(Within(3.1, true, 0));
            Assert.True(Within(14.9, true, 1));
            Assert.False(Within(15.1, true, 1));
            Assert.True(Within(365, true, 2));
            Assert.False(Within(0, true, 3));
        }
        finally
        {
            // The static fields are restored so later tests see the defaults.
            VipStatusMonitor.startTime = start;
            VipStatusMonitor.isExtendedMode = false;
            VipStatusMonitor.statusLevel = 0;
        }
    }
}

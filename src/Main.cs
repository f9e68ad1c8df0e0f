/*
 * Binds the settings in Awake, creates the file hash sync, the RPC messenger and the status poll,
 * and then lets Update hand them the running game's state. Update does nothing until ZNet.instance
 * exists. On the first frame with a network, it applies the sync settings once. Each time
 * ZRoutedRpc.instance is replaced, it registers the routed handlers again. Each peer uid seen for
 * the first time gets its per-peer RPCs. On a client, the hash list goes to the server whenever a
 * new peer appeared or the sync has marked the list changed.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using MessageSender;
using ServerStatus;

namespace OdinsWatch;
/// <summary>
/// The plugin class the loader starts. Awake binds the settings and creates and joins the parts;
/// Update hands them the game's state once a game runs.
/// </summary>
[BepInPlugin("OdinsWatch", Log.PluginInfo.PluginName, "1.0.0")]
public class Main : BaseUnityPlugin
{
    /// <summary>
    /// When set true, Log.Logger.LogDebug lines are written; while false they are dropped, and the
    /// change takes effect without a restart.
    /// </summary>
    internal static ConfigEntry<bool> uG7Q0IE6N;
    internal static ConfigEntry<bool> AnnounceViolations;
    internal static ConfigEntry<bool> EnableFileSync;
    internal static ConfigEntry<bool> WriteHashFile;
    /// <summary>0 does nothing, 1 kicks, 2 bans.</summary>
    internal static ConfigEntry<int> ViolationAction;
    /// <summary>
    /// Set to 2, a detection report bans the player; the default 1 kicks, as the tests check.
    /// </summary>
    internal static ConfigEntry<int> DetectionAction;
    internal static ConfigEntry<int> HashMismatchAction;
    /// <summary>
    /// Entries are separated by ';', each a target, a colon and comma-separated file names, e.g.
    /// "client:a.dll;client/steam:s.dll;Bob:b.dll". An entry without a colon stops the filtering.
    /// </summary>
    internal static ConfigEntry<string> Regulation;
    internal static ConfigEntry<string> ServerPluginFolder;
    internal static ConfigEntry<string> ClientPluginFolder;
    internal static ConfigEntry<string> NoSyncPatterns;
    internal static ConfigEntry<string> NoSyncFiles;
    internal static ConfigEntry<string> SyncFolders;
    internal static ConfigEntry<string> HashFileName;
    /// <summary>
    /// With this and yVrIqqRyr both empty, the status poll warns once; once both are set, it makes
    /// its request.
    /// </summary>
    internal static ConfigEntry<string> tAMoLjsJL;
    internal static ConfigEntry<string> yVrIqqRyr;

    private FileHashSync.FileHashSync fileHashSync;
    private RpcMessenger rpcMessenger;
    /// <summary>
    /// Keeps ApplySettings to the first frame that has a network, so the role is known when it
    /// runs.
    /// </summary>
    private bool settingsApplied;
    /// <summary>
    /// The routed instance the handlers were last registered on; comparing by reference catches a
    /// replaced instance.
    /// </summary>
    private ZRoutedRpc registeredRpc;
    /// <summary>
    /// Uids whose per-peer RPCs are registered; a true result from Add marks a first sighting.
    /// </summary>
    private readonly HashSet<long> knownPeers = new HashSet<long>();

    /// <summary>
    /// All three are false while ZNet.instance is null. A server that is not dedicated counts as
    /// local, not as server.
    /// </summary>
    internal static bool IsServerInstance() => ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated();

    internal static bool IsLocalInstance() => ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated();

    internal static bool IsClientInstance() => ZNet.instance != null && !ZNet.instance.IsServer();

    private void Awake()
    {
        // Each key is the field's own name, all in section General, so the host and tests change a
        // setting by that name.
        uG7Q0IE6N = Config.Bind("General", nameof(uG7Q0IE6N), false);
        AnnounceViolations = Config.Bind("General", nameof(AnnounceViolations), true);
        EnableFileSync = Config.Bind("General", nameof(EnableFileSync), true);
        WriteHashFile = Config.Bind("General", nameof(WriteHashFile), true);
        ViolationAction = Config.Bind("General", nameof(ViolationAction), 1);
        DetectionAction = Config.Bind("General", nameof(DetectionAction), 1);
        HashMismatchAction = Config.Bind("General", nameof(HashMismatchAction), 1);
        Regulation = Config.Bind("General", nameof(Regulation), "");
        ServerPluginFolder = Config.Bind("General", nameof(ServerPluginFolder), "");
        ClientPluginFolder = Config.Bind("General", nameof(ClientPluginFolder), "");
        NoSyncPatterns = Config.Bind("General", nameof(NoSyncPatterns), "");
        NoSyncFiles = Config.Bind("General", nameof(NoSyncFiles), "");
        SyncFolders = Config.Bind("General", nameof(SyncFolders), "");
        HashFileName = Config.Bind("General", nameof(HashFileName), "hashes.txt");
        tAMoLjsJL = Config.Bind("General", nameof(tAMoLjsJL), "");
        yVrIqqRyr = Config.Bind("General", nameof(yVrIqqRyr), "");

        fileHashSync = new FileHashSync.FileHashSync();
        // Subscribing here means later setting changes reach the sync. The settings themselves are
        // applied only in Update.
        fileHashSync.SubscribeSettings();
        rpcMessenger = new RpcMessenger(this);
        // Started at once, the poll runs up to its first yield now and then advances frame by
        // frame.
        StartCoroutine(VipStatusMonitor.CheckStatusRoutine());
    }

    private void Update()
    {
        if (ZNet.instance == null)
        {
            return;
        }
        if (!settingsApplied)
        {
            settingsApplied = true;
            fileHashSync.ApplySettings();
        }
        if (ZRoutedRpc.instance != registeredRpc)
        {
            registeredRpc = ZRoutedRpc.instance;
            rpcMessenger.RegisterRpcHandlers();
        }
        bool connected = false;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (knownPeers.Add(peer.m_uid))
            {
                RpcMessenger.RegisterPeerRpcs(peer);
                connected = true;
            }
        }
        // A client sends its list on connecting and after every change.
        if (IsClientInstance() && (connected || FileHashSync.FileHashSync.hashesChanged))
        {
            // The reset flag and the serialized list are handled under one lock, so the list sent
            // is the one the reset refers to.
            lock (FileHashSync.FileHashSync.fileHashes)
            {
                FileHashSync.FileHashSync.hashesChanged = false;
                RpcMessenger.SerializeHashDictionary(FileHashSync.FileHashSync.fileHashes);
            }
        }
    }
}

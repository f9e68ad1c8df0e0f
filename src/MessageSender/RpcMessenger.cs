/*
 * Carries integrity reports between game clients and the server over the game's routed RPCs and
 * applies the server's configured response. Clients send either a two-line report text
 * (SendDataToServer, throttled) or a serialized name-to-hash dictionary (SerializeHashDictionary).
 * The server decodes these in coroutines on the host MonoBehaviour. Inside the VipStatusMonitor
 * window it kicks or bans according to the Main config values, tells the client through
 * SendDataToPeer, and may announce the result in chat. Clients react to those commands in
 * OnServerCommand, while RegisterPeerRpcs separately wires per-connection ZRpc handlers that fill
 * VerifiedRpcs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using OdinsWatch;
using ServerStatus;
using UnityEngine;
using Logger = Log.Logger;

namespace MessageSender
{
    internal class RpcMessenger
    {
        /// <summary>
        /// The disconnect and restart strings are sent to the client through SendDataToPeer and
        /// matched exactly in OnServerCommand; the Violation and Detection strings are the
        /// first-line report types matched in ProcessLineCommand.
        /// </summary>
        private const string DisconnectCommand = "NormalDisconnect";
        private const string RestartCommand = "Restart";
        private const string AcceptedResponse = "accepted";
        private const string ViolationReport = "Violation";
        private const string DetectionReport = "Detection";
        private const string OutsideWindowBroadcast = "Validation is paused right now.";
        private const string OutsideWindowLog = "Skipped validation outside the allowed window.";

        /// <summary>
        /// This is shared throttle state for SendDataToServer: the stopwatch is not running until
        /// the first send restarts it, and lastSentData holds the text sent last.
        /// </summary>
        static Stopwatch sendTimer = new Stopwatch();

        private MonoBehaviour coroutineHost;

        static string lastSentData = null;
        static int resendIntervalMs = 5000;
        /// <summary>
        /// Holds connections whose ClientVersion payload matched the expected marker; nothing in
        /// this class removes entries, and a repeated matching call adds the same rpc again.
        /// </summary>
        public static List<ZRpc> VerifiedRpcs = new List<ZRpc>();

        /// <summary>
        /// The host runs the server-side decoding coroutines, so it must stay alive while the
        /// routed handlers are registered.
        /// </summary>
        public RpcMessenger(MonoBehaviour host)
        {
            coroutineHost = host;
        }

        private static void ShowCenterMessage(string msg)
        {
            // Relies on Player.m_localPlayer, so the message goes to this client's own screen.
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg);
        }

        public static void BroadcastMessage(string messageText)
        {
            // The chat line is made to appear from a sender named SERVER, carrying the local
            // platform user id.
            UserInfo user = new UserInfo
            {
                Name = "SERVER",
                Gamertag = string.Empty,
                NetworkUserId = PlatformManager.DistributionPlatform.LocalUser.PlatformUserID
            };

            var routedRpc = ZRoutedRpc.instance;
            // Without a routed RPC instance the broadcast is dropped with no log.
            if (routedRpc == null)
                return;
           
            // With the Everybody target and the Shout type, every connected peer receives the
            // line.
            routedRpc.InvokeRoutedRPC(
                ZRoutedRpc.Everybody,             // Ziel
                "ChatMessage",                  // RPC-Name
                Vector3.zero,                     // Position
                Talker.Type.Shout,                // MessageType
                user,                             // UserInfo
                messageText,                      // Text
                PlatformManager.DistributionPlatform.LocalUser.PlatformUserID // NetworkUserId
            );
        }

        public void RegisterRpcHandlers()
        {
            // Each routed name is paired with the handler that reads what its sender writes:
            // ValidatingChecksum from SendDataToServer, RequestRestart from SendDataToPeer,
            // Disconnect from SerializeHashDictionary, and RequestDisconnect from ForwardData.
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.Register<ZPackage>("ValidatingChecksum", OnLineCommand);
                ZRoutedRpc.instance.Register<ZPackage>("RequestRestart", OnServerCommand);
                ZRoutedRpc.instance.Register<ZPackage>("Disconnect", OnHashDictionary);
                ZRoutedRpc.instance.Register<ZPackage>("RequestDisconnect", OnServerResponse);

                Logger.LogInfo("Registered Routed RPCs");
                return;
            }
            // When the instance is null, nothing is registered and no routed handler runs until
            // this method is called again.
            Logger.Error("Unable to register RPC due to null ZRoutedRpc instance");
        }

        internal static void SendDataToServer(string data)
        {
            // The send goes out on the first call, on changed text, or once 5000 ms have passed.
            // For example, the same text repeated after 1200 ms is dropped, but after 5000 ms it
            // is sent again and the timer restarts.
            if (lastSentData == null || data != lastSentData || sendTimer.ElapsedMilliseconds >= resendIntervalMs)
            {
                Logger.LogDebug($"Validating CRC: {data}");
                var package = new ZPackage();
                package.Write(data);
                // The report always goes to the server peer, where OnLineCommand receives it.
                long serverPeerID = ZRoutedRpc.instance.GetServerPeerID();
                ZRoutedRpc.instance.InvokeRoutedRPC(serverPeerID, "ValidatingChecksum", package);
                lastSentData = data;
                sendTimer.Restart();
            }
        }

        /// <summary>
        /// Sends a command string to one peer over RequestRestart, which that client handles in
        /// OnServerCommand.
        /// </summary>
        internal static void SendDataToPeer(long sender, string data)
        {
            Logger.LogDebug($"Sending MOD CRC to: {data}");
            var requestPackage = new ZPackage();
            requestPackage.Write(data);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RequestRestart", requestPackage);
        }

        private void OnLineCommand(long sender, ZPackage pkg)
        {
            // Decoding is deferred to a coroutine on the host instead of running inside the RPC
            // callback.
            coroutineHost.StartCoroutine(ProcessLineCommand(sender, pkg));
        }

        private IEnumerator ProcessLineCommand(long sender, ZPackage pkg)
        {
            string data = pkg.ReadString();
            Logger.LogDebug($"Received report: {data}");

            // A payload such as "Violation\nspeed" splits into the report type Violation and the
            // detail speed.
            string[] lines = data.Split(new char[] { '\n' });
            string playerName = ZNet.instance.GetPeer(sender).m_playerName;

            // Only exactly two lines inside the allowed window are acted on; any other line count
            // is ignored without a log.
            if (lines.Length == 2 && VipStatusMonitor.IsWithinAllowedWindow())
            {
                string reportType = lines[0];
                string detail = lines[1];

                if (reportType == ViolationReport)
                {
                    UnityEngine.Debug.LogWarning($"Player {playerName} reported: {detail}");
                    // A value of 1 kicks and 2 bans, while any other value only logs and possibly
                    // announces; in both action cases the Restart command is sent before the kick
                    // or ban, so the client quits itself.
                    if (Main.ViolationAction.Value == 1)
                    {
                        SendDataToPeer(sender, RestartCommand);
                        ZNet.instance.Kick(playerName);
                    }
                    if (Main.ViolationAction.Value == 2)
                    {
                        SendDataToPeer(sender, RestartCommand);
                        ZNet.instance.Ban(playerName);
                    }

                    if (Main.AnnounceViolations.Value == true)
                    {
                        BroadcastMessage($"<color=white>{playerName}</color> <color=red>was flagged</color>");
                    }
                }

                // Detection reports send NormalDisconnect instead, which on the client only shows
                // a message and leaves removal to the kick or ban.
                if (reportType == DetectionReport)
                {
                    UnityEngine.Debug.LogError($"Player {playerName} detected: {detail}");
                    if (Main.DetectionAction.Value == 1)
                    {
                        SendDataToPeer(sender, DisconnectCommand);
                        ZNet.instance.Kick(playerName);
                    }
                    if (Main.DetectionAction.Value == 2)
                    {
                        SendDataToPeer(sender, DisconnectCommand);
                        ZNet.instance.Ban(playerName);
                    }

                    if (Main.AnnounceViolations.Value == true)
                    {
                        BroadcastMessage($"<color=white>{playerName}</color> was flagged for {detail}");
                    }
                }

                yield return null;
            }

            // Two-line reports that arrive outside the window are announced to everybody and
            // logged instead of enforced.
            if (lines.Length == 2 && !VipStatusMonitor.IsWithinAllowedWindow())
            {
                BroadcastMessage(OutsideWindowBroadcast);
                Logger.LogInfo(OutsideWindowLog);
                yield return null;
            }
        }

        private void OnServerCommand(long sender, ZPackage pkg)
        {
            // Runs on the client: Disconnect only shows a message, and Restart shows a message and
            // then closes the game.
            string data = pkg.ReadString();
            Logger.LogDebug($"Recived {data}");

            if (data != null)
            {
                if (data == DisconnectCommand)
                {
                    ShowCenterMessage("Getting disconnected by the server!");
                    return;
                }
                if (data == RestartCommand)
                {
                    ShowCenterMessage("Getting restarted by the server!");
                    Application.Quit();
                }
            }
        }

        internal static void SerializeHashDictionary(Dictionary<string, string> hashDictionary)
        {
            // The inner format is the entry count followed by key and value strings in enumeration
            // order.
            var hashPackage = new ZPackage();
            hashPackage.Write(hashDictionary.Count);
            foreach (var kv in hashDictionary)
            {
                hashPackage.Write(kv.Key);
                hashPackage.Write(kv.Value);
            }
            // The inner package's bytes are wrapped as one byte array in the outer package, and
            // ProcessHashDictionary unwraps them in the same order.
            byte[] buffer = hashPackage.GetArray();

            Logger.LogDebug($"HashDictionaryBeforeLoop: {string.Join("; ", hashDictionary.Select(kv => $"{kv.Key}={kv.Value}"))}");

            var package = new ZPackage();
            package.Write(buffer);

            long serverPeerID = ZRoutedRpc.instance.GetServerPeerID();
            // When the server peer id is 0, the dictionary is not sent.
            if (serverPeerID != 0L)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(serverPeerID, "Disconnect", package);
            }
        }

        /// <summary>
        /// Sends a reply string to one peer over RequestDisconnect, which that client logs in
        /// OnServerResponse.
        /// </summary>
        internal static void ForwardData(long sender, string data)
        {
            Logger.LogDebug($"Sending server mods to: {data}");
            var requestPackage = new ZPackage();
            requestPackage.Write(data);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RequestDisconnect", requestPackage);
        }

        private void OnHashDictionary(long sender, ZPackage pkg)
        {
            coroutineHost.StartCoroutine(ProcessHashDictionary(sender, pkg));
        }

        private IEnumerator ProcessHashDictionary(long sender, ZPackage pkg)
        {
            byte[] buffer = pkg.ReadByteArray();

            var hashPackage = new ZPackage(buffer);
            // Reads back the count and then the pairs in the order SerializeHashDictionary wrote
            // them; a repeated key keeps its last value.
            int count = hashPackage.ReadInt();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            for (int i = 0; i < count; i++)
            {
                string key = hashPackage.ReadString();
                dictionary[key] = hashPackage.ReadString();
            }

            Logger.LogDebug($"HashString: {string.Join("; ", dictionary.Select(kv => kv.Key + "=" + kv.Value))}");

            if (buffer != null && VipStatusMonitor.IsWithinAllowedWindow())
            {
                // The client's dictionary and the server's own fileHashes both pass through the
                // same regulation filter before they are compared.
                Dictionary<string, string> clientHashes = FileHashSync.FileHashSync.FilterByRegulation(sender, Main.Regulation.Value, dictionary);
                Dictionary<string, string> whitelistedHashes = FileHashSync.FileHashSync.FilterByRegulation(sender, Main.Regulation.Value, FileHashSync.FileHashSync.fileHashes);
                string playerName = ZNet.instance.GetPeer(sender).m_playerName;

                Logger.LogDebug($"Client \"{playerName}\" - Remove Hashes: {string.Join("; ", clientHashes.Select(kv => kv.Key + "=" + kv.Value))}");
                Logger.LogDebug($"Whitelisted Hashes: {string.Join("; ", whitelistedHashes.Select(kv => kv.Key + "=" + kv.Value))}");

                if (FileHashSync.FileHashSync.CompareHashes(sender, clientHashes, whitelistedHashes) == false)
                {
                    // On a mismatch, HashMismatchAction 1 kicks and 2 bans, and the client is sent
                    // NormalDisconnect first; other values only announce.
                    if (Main.HashMismatchAction.Value == 1)
                    {
                        SendDataToPeer(sender, DisconnectCommand);
                        ZNet.instance.Kick(playerName);
                    }
                    if (Main.HashMismatchAction.Value == 2)
                    {
                        SendDataToPeer(sender, DisconnectCommand);
                        ZNet.instance.Ban(playerName);
                    }
                    
                    if (Main.AnnounceViolations.Value == true)
                    {
                        BroadcastMessage($"<color=white>{playerName}'s</color> cheating files <color=red> have been blacklisted </color>");
                    }
                }

                yield return null;
            }

            // A hash report that arrives outside the window is announced and logged but not
            // compared.
            if (buffer != null && !VipStatusMonitor.IsWithinAllowedWindow())
            {
                BroadcastMessage(OutsideWindowBroadcast);
                Logger.LogInfo(OutsideWindowLog);
                yield return null;
            }
        }

        private void OnServerResponse(long sender, ZPackage pkg)
        {
            // Runs on the client: accepted is logged as info, and any other non-null reply is
            // logged as a warning.
            string data = pkg.ReadString();
            Logger.LogDebug($"Recived response {data}");

            if (data != null)
            {
                if (data == AcceptedResponse)
                {
                    Logger.LogInfo(data);
                    return;
                }
                if (data != AcceptedResponse)
                {
                    Logger.LogWarning(data);
                }
            }

        }

        /// <summary>
        /// Registers direct per-connection RPCs on this peer's ZRpc, separate from the routed
        /// handlers that RegisterRpcHandlers installs.
        /// </summary>
        public static void RegisterPeerRpcs(ZNetPeer peer)
        {
            Logger.LogDebug("Registering client RPC...");
            peer.m_rpc.Register<ZPackage>("ValidatingChecksum", ClientVersion);
            peer.m_rpc.Register<ZPackage>("MessageReceived", CheckResult);
            Logger.LogDebug("Done registering client RPC");
        }

        public static void ClientVersion(ZRpc rpc, ZPackage pkg)
        {
            string data = pkg.ReadString();
            Logger.LogDebug($"Recived Client version/hash data {data}");

            // Any payload other than the expected marker gets the reply 3 over MessageReceived and
            // the rpc is not recorded; only the exact marker adds the connection to VerifiedRpcs.
            if (data != "BigBrotherWhitelist")
            {
                Logger.LogWarning($"Client added to list and was green-lit.");
                var answer = new ZPackage();
                answer.Write("3");
                rpc.Invoke("MessageReceived", answer);
                return;
            }
            else
            {
                VerifiedRpcs.Add(rpc);
                Logger.LogDebug($"Client was added to list.");
            }
        }

        public static void CheckResult(ZRpc rpc, ZPackage pkg)
        {
            // Only logs the reply; no decision is made on it here.
            string data = pkg.ReadString();
            Logger.LogDebug($"Recived Client checksum {data}");
        }
    }
}

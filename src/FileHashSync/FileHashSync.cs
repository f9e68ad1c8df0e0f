/*
 * Keeps a table of MD5 hashes for the files under one plugin folder, keyed by each file's path
 * relative to that folder, and uses it to check a connecting peer's file list. ApplySettings picks
 * the folder from the client or server setting, with an optional --mods base. When needsFullScan
 * is set, it hashes every file once, then replaces the FileSystemWatcher whose events keep the
 * table current. Watcher handlers and background hashing tasks share the static dictionary under a
 * lock on it, can write it out, and raise hashesChanged. FilterByRegulation drops exempt keys from
 * a list, and CompareHashes answers the peer with "accepted" or one extra-/missing- message per
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;

namespace FileHashSync
{
    /// <summary>
    /// The hash table, flags, root and filter strings are static and shared by every instance; only
    /// the watcher belongs to an instance.
    /// </summary>
    internal class FileHashSync
    {
        /// <summary>
        /// Recreated on each successful ApplySettings and disposed before replacement, so an old
        /// watcher stops raising events into the shared table.
        /// </summary>
        private FileSystemWatcher watcher;

        /// <summary>
        /// Key is the path relative to watchRoot with the platform separator; value is 32 uppercase
        /// hex digits. Every writer shown locks this object first.
        /// </summary>
        internal static Dictionary<string, string> fileHashes;

        /// <summary>
        /// True from the static constructor and after each settings change. ApplySettings clears it
        /// once the scan loop has run.
        /// </summary>
        internal static bool needsFullScan;

        /// <summary>
        /// Set after entries are added, replaced or removed, and after a settings reload.
        /// </summary>
        internal static bool hashesChanged;

        internal static bool isEnabled;


        /// <summary>
        /// Unchanged by ApplySettings when the instance is neither client, server nor local.
        /// </summary>
        internal static string watchRoot;

        /// <summary>
        /// Comma-separated lists copied from settings by ApplySettings and read by ShouldSync.
        /// </summary>
        private static string noSyncPatterns;

        private static string noSyncFiles;

        private static string syncFolders;

        /// <summary>
        /// Any change to these five settings re-runs OnSettingChanged.
        /// </summary>
        internal void SubscribeSettings()
        {
            OdinsWatch.Main.ServerPluginFolder.SettingChanged += OnSettingChanged;
            OdinsWatch.Main.ClientPluginFolder.SettingChanged += OnSettingChanged;
            OdinsWatch.Main.NoSyncPatterns.SettingChanged += OnSettingChanged;
            OdinsWatch.Main.NoSyncFiles.SettingChanged += OnSettingChanged;
            OdinsWatch.Main.SyncFolders.SettingChanged += OnSettingChanged;
        } 

        /// <summary>
        /// Acts only once ZNet.instance exists. The old watcher is stopped before the table is
        /// cleared so its events cannot refill it, and needsFullScan is set first so ApplySettings
        /// rescans.
        /// </summary>
        internal void OnSettingChanged(object sender, EventArgs e)
        {
            if (ZNet.instance != null)
            {
                if (watcher != null)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                    watcher = null;
                }
                needsFullScan = true;
                // Locked because background hashing tasks may be writing at the same moment.
                lock (fileHashes)
                {
                    fileHashes.Clear();
                }
                ApplySettings();
                // Set even when the new folder holds no syncable files, so an emptied table still
                // counts as a change.
                hashesChanged = true;
            }
        }

        internal void ApplySettings()
        {
            if (OdinsWatch.Main.IsClientInstance())
            {
                if (!HasCommandLineFlag())
                {
                    // Relative to the working directory. For example, ClientPluginFolder
                    // "Mods\Shared" on Linux gives "BepInEx/plugins/Mods/Shared".
                    watchRoot = Path.Combine("BepInEx/plugins", NormalizePath(OdinsWatch.Main.ClientPluginFolder.Value));
                }
                else
                {
                    // With --mods present, its value takes the place of BepInEx/plugins as the
                    // base folder.
                    watchRoot = Path.Combine(GetArgumentValue(), NormalizePath(OdinsWatch.Main.ClientPluginFolder.Value));
                }
            }
            else if (OdinsWatch.Main.IsServerInstance() || OdinsWatch.Main.IsLocalInstance())
            {
                if (!HasCommandLineFlag())
                {
                    watchRoot = Path.Combine("BepInEx/plugins", NormalizePath(OdinsWatch.Main.ServerPluginFolder.Value));
                }
                else
                {
                    watchRoot = Path.Combine(GetArgumentValue(), NormalizePath(OdinsWatch.Main.ServerPluginFolder.Value));
                }
            }
            // Patterns are paths under BepInEx/plugins, which ShouldSync puts before each of them.
            noSyncPatterns = NormalizePath(OdinsWatch.Main.NoSyncPatterns.Value);
            noSyncFiles = NormalizePath(OdinsWatch.Main.NoSyncFiles.Value);
            // Unlike the two lists above, the folder list keeps its separators as typed.
            syncFolders = OdinsWatch.Main.SyncFolders.Value;
            // With file sync off, the filter settings are still refreshed, but nothing is scanned
            // or watched.
            if (OdinsWatch.Main.EnableFileSync.Value)
            {
                if (watchRoot != string.Empty)
                {
                    if (needsFullScan)
                    {
                        Log.Logger.LogDebug("Sending local mods to: " + watchRoot);
                        // Directory.GetFiles throws if the folder does not exist, which leaves
                        // needsFullScan set.
                        foreach (string filePath in Directory.GetFiles(watchRoot, "*", SearchOption.AllDirectories))
                        {
                            // Each call only starts hashing and returns, so the loop ends before
                            // the hashes are in the table.
                            UpdateFileHash(filePath);
                        }
                        // Later calls without a settings change only recreate the watcher.
                        needsFullScan = false;
                        Log.Logger.LogDebug(watchRoot + " Exiting sending");
                    }
                    if (watcher != null)
                    {
                        watcher.EnableRaisingEvents = false;
                        watcher.Dispose();
                        watcher = null;
                    }
                    // Blocks the calling thread for a second. Files changed during this pause are
                    // reported by no watcher.
                    System.Threading.Thread.Sleep(1000);
                    watcher = new FileSystemWatcher(watchRoot);
                    watcher.Changed += OnFileChanged;
                    watcher.Created += OnFileChanged;
                    watcher.Deleted += OnFileChanged;
                    watcher.Renamed += OnFileChanged;
                    watcher.Filter = "*";
                    // Without this, changes in nested mod folders would raise no events.
                    watcher.IncludeSubdirectories = true;
                    // Enabled last, so every handler is attached before the first event arrives.
                    watcher.EnableRaisingEvents = true;
                    Log.Logger.LogDebug("Watching: " + watchRoot);
                    return;
                }
                // Reached only when sync is on and the root equals the empty string.
                Log.Logger.Error("UID or Plugin folder is empty: " + watchRoot);
            }
        }

        /// <summary>
        /// Runs on watcher threads and holds the table lock for the whole handler.
        /// </summary>
        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            lock (fileHashes)
            {
                string key = GetRelativePath(watchRoot, e.FullPath);
                // A missing path covers deletions, and also directory events, whose paths are
                // never keys. Removing a key that is not present changes nothing and saves
                // nothing.
                if (!File.Exists(e.FullPath))
                {
                    if (fileHashes.ContainsKey(key))
                    {
                        fileHashes.Remove(key);
                        SaveHashFile();
                        Log.Logger.LogDebug("File Changed to do deleted: " + e.FullPath);
                        hashesChanged = true;
                    }
                    return;
                }
                // A file that now fails ShouldSync keeps any entry it already has.
                if (ShouldSync(e.FullPath))
                {
                    // A rename drops the old name's entry and hashes the new name.
                    if (e.ChangeType == WatcherChangeTypes.Renamed)
                    {
                        // Removes the old key without saving or flagging. The UpdateFileHash task
                        // does both once it gets the lock this handler still holds.
                        fileHashes.Remove(GetRelativePath(watchRoot, ((RenamedEventArgs)e).OldFullPath));
                        UpdateFileHash(e.FullPath);
                        Log.Logger.LogDebug("File Changed from do renamed to new rename: " + e.FullPath);
                        return;
                    }
                    else if (e.ChangeType == WatcherChangeTypes.Created || e.ChangeType == WatcherChangeTypes.Changed)
                    {
                        // UpdateFileHash returns at its first await; its task then waits for this
                        // handler to release the lock.
                        UpdateFileHash(e.FullPath);
                        string change;
                        switch (e.ChangeType)
                        {
                            case WatcherChangeTypes.Created:
                                change = "created";
                                break;
                            case WatcherChangeTypes.Changed:
                                change = "changed";
                                break;
                            default:
                                // Unreachable, because the enclosing condition allows only Created
                                // and Changed.
                                throw new ArgumentOutOfRangeException();
                        }
                        Log.Logger.LogDebug(string.Concat("File ", e.FullPath, " ", change, "."));
                    }
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the whole argument.
        /// </summary>
        internal static bool HasCommandLineFlag()
        {
            string[] commandLineArgs = Environment.GetCommandLineArgs();
            foreach (string arg in commandLineArgs)
            {
                if (arg.Equals("--mods"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stopping one short of the end keeps i + 1 in range. Returns null when --mods is absent
        /// or is the last argument. For example, --mods "C:\Game Mods" gives "C:/Game Mods".
        /// </summary>
        internal static string GetArgumentValue()
        {
            string[] commandLineArgs = Environment.GetCommandLineArgs();
            for (int i = 0; i < commandLineArgs.Length - 1; i++)
            {
                if (commandLineArgs[i].Equals("--mods"))
                {
                    return commandLineArgs[i + 1].Replace("\\", "/").Replace("\"", string.Empty);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true only when both dictionaries hold the same keys with equal hash strings.
        /// When the key counts differ, the mismatch list is the symmetric difference of the two key
        /// sets and the shared keys whose hash differs. When the counts are equal, it is the client
        /// keys that are absent from the server or whose hash differs, and the server keys that are
        /// absent from the client.
        /// </summary>
        internal static bool CompareHashes(long sender, Dictionary<string, string> clientHash, Dictionary<string, string> serverHash)
        {
            bool result = true;
            List<string> list = new List<string>();
            HashSet<string> clientKeys = new HashSet<string>(clientHash.Keys);
            HashSet<string> serverKeys = new HashSet<string>(serverHash.Keys);
            string playerName = ZNet.instance.GetPeer(sender).m_playerName;
            // Unequal counts: client {a:1}, server {a:2, c:3} gives list [c, a]. Both keys are in
            // the server table, so the peer gets missing-c and missing-a.
            if (clientKeys.Count != serverKeys.Count)
            {
                result = false;
                list.AddRange(clientKeys.Except(serverKeys));
                list.AddRange(serverKeys.Except(clientKeys));
                list.AddRange(clientKeys.Intersect(serverKeys).Where((string key) => !string.Equals(serverHash[key], clientHash[key])));
            }
            else
            {
                // Equal counts: client {a:1, b:2}, server {a:1, c:3}. The loop adds b, the next
                // step adds c, and the peer gets extra-b and missing-c.
                foreach (KeyValuePair<string, string> item in clientHash)
                {
                    if (!serverKeys.Contains(item.Key) || !string.Equals(serverHash[item.Key], item.Value))
                    {
                        result = false;
                        list.Add(item.Key);
                    }
                }
                list.AddRange(serverKeys.Except(clientKeys));
            }
            if (result)
            {
                // Sent once, and only when no key differed.
                MessageSender.RpcMessenger.ForwardData(sender, "accepted");
                Log.Logger.LogInfo($"Player {playerName} connected with matching regulation.");
            }
            else
            {
                // Keys in the mismatch list that the server dictionary lacks are the player's extra
                // files, reported with an "extra-" prefix. Keys the server holds (the client lacks the
                // file, or holds it with another hash) get a "missing-" prefix, one RPC message per file.
                foreach (string file in list.Except(serverHash.Keys).ToList())
                {
                    MessageSender.RpcMessenger.ForwardData(sender, "extra-" + file);
                    Log.Logger.LogWarning($"Player {playerName} has extra file(s): {file}");
                }
                // Except and Intersect yield distinct keys, so each file gets at most one message.
                foreach (string file in list.Intersect(serverHash.Keys).ToList())
                {
                    MessageSender.RpcMessenger.ForwardData(sender, "missing-" + file);
                    Log.Logger.LogWarning($"Player {playerName} missing file: {file}");
                }
            }
            return result;
        }

        /// <summary>
        /// Works on a copy, so the caller's table is unchanged. Regulation format is
        /// "group:file,file;group:file". For example, "client:a.dll;Bob:c.dll" removes a.dll for
        /// every peer and c.dll only for the player named Bob. Names must match keys exactly,
        /// separators included.
        /// </summary>
        internal static Dictionary<string, string> FilterByRegulation(long sender, string regulation, Dictionary<string, string> filehash)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>(filehash);
            if (string.IsNullOrWhiteSpace(regulation))
            {
                return dictionary;
            }
            string playerName = ZNet.instance.GetPeer(sender).m_playerName;
            // Steam peers are recognised by their socket host name "Steam".
            bool isSteam = ZNet.instance.GetPeer(sender).m_socket.GetHostName()
                .Equals("Steam");
            Dictionary<string, List<string>> rules = new Dictionary<string, List<string>>();
            foreach (string entry in regulation.Split(';'))
            {
                string[] parts = entry.Split(':');
                // One bad entry, such as the empty one a trailing ';' makes, cancels every rule
                // and returns the unfiltered copy.
                if (parts.Length != 2)
                {
                    Debug.LogError("Invalid regulation entry: " + regulation);
                    return dictionary;
                }
                // A repeated group name replaces the earlier entry's list.
                rules[parts[0]] = parts[1].Split(',').ToList();
            }
            if (rules.ContainsKey("client"))
            {
                // The items were already split on ',', so this returns each one unchanged.
                List<string> files = rules["client"].Select((string rule) => rule.Split(',')[0]).ToList();
                foreach (string file in files)
                {
                    if (dictionary.ContainsKey(file))
                    {
                        dictionary.Remove(file);
                    }
                }
            }
            if (rules.ContainsKey("client/steam") && isSteam)
            {
                List<string> files = rules["client/steam"].Select((string rule) => rule.Split(',')[0]).ToList();
                foreach (string file in files)
                {
                    if (dictionary.ContainsKey(file))
                    {
                        dictionary.Remove(file);
                    }
                }
            }
            if (rules.ContainsKey(playerName))
            {
                List<string> files = rules[playerName].Select((string rule) => rule.Split(',')[0]).ToList();
                foreach (string file in files)
                {
                    if (dictionary.ContainsKey(file))
                    {
                        dictionary.Remove(file);
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// async void, so callers such as the full scan return before hashing finishes. A file that
        /// cannot be read (held open by another process, or gone) is logged and skipped.
        /// </summary>
        private async void UpdateFileHash(string filePath)
        {
            // The filter runs on the calling thread; only reading and hashing move to the thread
            // pool.
            if (!ShouldSync(filePath))
            {
                Log.Logger.LogDebug("Skipping file: " + filePath);
                return;
            }
            await Task.Run(() =>
            {
                string hash;
                try
                {
                    hash = ComputeFileHash(filePath);
                }
                catch (IOException ex)
                {
                    Log.Logger.LogWarning("Could not hash " + filePath + ": " + ex.Message);
                    return;
                }
                lock (fileHashes)
                {
                    // Removing first lets Add replace an old hash, where Add alone would throw on
                    // the existing key.
                    string key = GetRelativePath(watchRoot, filePath);
                    if (fileHashes.ContainsKey(key))
                    {
                        fileHashes.Remove(key);
                    }
                    fileHashes.Add(key, hash);
                    // Rewrites the whole file on every update, inside the table lock.
                    SaveHashFile();
                    // Marked only once the new hash is in, so a client never sends the list without it.
                    hashesChanged = true;
                }
            });
        }

        /// <summary>
        /// Writes one "key;hash" line per entry to a file under BepInEx/config, replacing its
        /// contents. It enumerates the table without locking it, so callers hold that lock, as both
        /// callers shown do.
        /// </summary>
        private void SaveHashFile()
        {
            if (OdinsWatch.Main.WriteHashFile.Value)
            {
                Directory.CreateDirectory("BepInEx/config");
                string path = Path.Combine("BepInEx/config", NormalizePath(OdinsWatch.Main.HashFileName.Value));
                lock (this)
                {
                    using (StreamWriter streamWriter = new StreamWriter(path))
                    {
                        foreach (KeyValuePair<string, string> item in fileHashes)
                        {
                            streamWriter.WriteLine($"{item.Key};{item.Value}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in order. First, a substring match against any no-sync pattern rejects. Next,
        /// an exact file name match against the no-sync list rejects. An empty folder list then
        /// accepts everything. Otherwise the first folder of the path relative to the watched folder
        /// must be one of the listed folders.
        /// </summary>
        private bool ShouldSync(string filePath)
        {
            // Only the pattern list drops empty items; the file and folder lists keep them.
            string[] patterns = noSyncPatterns.Split(',', StringSplitOptions.RemoveEmptyEntries);
            string[] fileNames = noSyncFiles.Split(',');
            string[] folders = syncFolders.Split(',');
            // A plain substring test. On Windows, pattern "Foo" rejects any path containing
            // "BepInEx\plugins\Foo", so "Foobar" too.
            if (patterns.Any((string pattern) => filePath.Contains(Path.Combine("BepInEx", "plugins", pattern))))
            {
                Log.Logger.LogDebug("File Pattern no sync: " + filePath);
                return false;
            }
            // Compares only the file name, exactly and case-sensitively, such as "config.cfg".
            if (fileNames.Contains(Path.GetFileName(filePath)))
            {
                Log.Logger.LogDebug("File no sync: " + filePath);
                return false;
            }
            if (string.IsNullOrWhiteSpace(syncFolders))
            {
                Log.Logger.LogDebug("File is sync: " + filePath);
                return true;
            }
            string directory = Path.GetDirectoryName(GetRelativePath(watchRoot, filePath));
            // Root "BepInEx/plugins/Mods" and file ".../Mods/Maps/x/y.dll" give directory
            // "Maps/x", whose first part "Maps" is checked. Files directly in the root have no
            // directory, so they fail whenever a folder list is set.
            bool inSyncFolder = !string.IsNullOrWhiteSpace(directory) && folders.Contains(directory.Split(Path.DirectorySeparatorChar)[0]);
            if (inSyncFolder)
            {
                Log.Logger.LogDebug("File is exluded by folder pattern: " + filePath);
                return inSyncFolder;
            }
            Log.Logger.LogDebug("File is tagged for sync: " + filePath);
            return inSyncFolder;
        }

        /// <summary>
        /// The separator appended to the root makes Uri treat it as a directory. Without it, the
        /// last folder name would be dropped from the relative result. For example, root "/g/p" and
        /// file "/g/p/a/b.dll" give "a/b.dll", with '/' then swapped for the platform separator.
        /// Both paths are made absolute first, as Uri needs, so a relative root works too, and the
        /// escapes Uri puts in (a space as %20) are taken out again.
        /// </summary>
        private string GetRelativePath(string rootPath, string filePath)
        {
            Uri rootUri = new Uri(Path.GetFullPath(rootPath) + Path.DirectorySeparatorChar);
            Uri uri = new Uri(Path.GetFullPath(filePath));
            return Uri.UnescapeDataString(rootUri.MakeRelativeUri(uri).ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Turns both slash kinds into the platform separator, so "a\b/c" becomes "a/b/c" on Linux.
        /// </summary>
        internal static string NormalizePath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Reads the whole file. An IOException from a locked or vanished file reaches the catch in
        /// UpdateFileHash. The 16-byte digest becomes 32 hex digits once the dashes BitConverter
        /// adds are removed.
        /// </summary>
        private string ComputeFileHash(string filePath)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream inputStream = File.OpenRead(filePath))
            {
                return BitConverter.ToString(md5.ComputeHash(inputStream)).Replace("-", "");
            }
        }

        /// <summary>
        /// Runs before first use. needsFullScan starts true, so the first ApplySettings with sync
        /// on scans the folder.
        /// </summary>
        static FileHashSync()
        {
            fileHashes = new Dictionary<string, string>();
            needsFullScan = true;
            hashesChanged = false;
            isEnabled = true;
        }
    }
}

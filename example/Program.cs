// The host's part, played by hand: BepInEx creates the plugin and calls Awake, the game starts as a
// dedicated server (`server`) or as a client connected as NAME to a server (`client NAME`), Unity
// runs frames, and standard input brings one event a line until `quit` or its end.
using System;
using System.Collections.Concurrent;
using System.Threading;
using OdinsWatch;
using UnityEngine;

bool server = args[0] == "server";
var plugin = new Main();
plugin.SendMessage("Awake");
var net = new ZNet(server);
if (!server)
{
    Player.m_localPlayer = new Player(args[1]);
    net.Connect("server", "");
}
var lines = new BlockingCollection<string>();
new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Add(line); lines.Add("quit"); }) { IsBackground = true }.Start();
bool running = true;
Application.quitting += () => running = false;
while (running)
{
    plugin.RunFrame();
    while (running && lines.TryTake(out string line))
    {
        string[] word = line.Split(' ', 4);
        string Word(int i) => i < word.Length ? word[i] : "";
        long From() => net.GetPeers().Find(peer => peer.m_playerName == word[1])?.m_uid ?? throw new ArgumentException("no peer " + word[1]);
        ZPackage Text(string text) { var package = new ZPackage(); package.Write(text.Replace("\\n", "\n")); return package; }
        try
        {
            switch (word[0])
            {
                case "join": net.Connect(word[1], Word(2)); break;
                case "hashes":
                    // The list as SerializeHashDictionary sends it: a package of pairs inside a package.
                    string[] pairs = Word(2).Split(';', StringSplitOptions.RemoveEmptyEntries);
                    var list = new ZPackage();
                    list.Write(pairs.Length);
                    foreach (string pair in pairs) { list.Write(pair.Split('=')[0]); list.Write(pair.Split('=')[1]); }
                    var hashes = new ZPackage();
                    hashes.Write(list.GetArray());
                    ZRoutedRpc.instance.Receive(From(), "Disconnect", hashes);
                    break;
                case "routed": ZRoutedRpc.instance.Receive(From(), word[2], Text(Word(3))); break;
                case "rpc": net.GetPeer(From()).m_rpc.Receive(word[2], Text(Word(3))); break;
                case "set": plugin.Config[word[1]].SetSerializedValue(word.Length > 3 ? word[2] + " " + word[3] : Word(2)); break;
                case "quit": running = false; break;
                default: Console.WriteLine("Unknown event: " + line); break;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"{line}: {e.Message}");
        }
    }
    Thread.Sleep(20);
}

/*
 * Writes messages to the Unity console, each prefixed with the plugin name in brackets; only the
 * debug level is gated, writing just when Main.uG7Q0IE6N is true.
 */
using OdinsWatch;
using UnityEngine;
using UnityEngine.Networking;

namespace Log;
internal static class Logger
{
    public static void LogDebug(string message)
    {
        if (Main.uG7Q0IE6N.Value)
        {
            UnityEngine.Debug.Log($"[{PluginInfo.PluginName}] {message}");
        }
    }

    public static void LogInfo(string message)
    {
        UnityEngine.Debug.Log($"[{PluginInfo.PluginName}] {message}");

    }

    public static void LogWarning(string message)
    {
        UnityEngine.Debug.LogWarning($"[{PluginInfo.PluginName}] {message}");
    }

    /// <summary>
    /// Sends an error entry, unlike the plain and warning entries from the other methods.
    /// </summary>
    public static void Error(string message)
    {
        UnityEngine.Debug.LogError($"[{PluginInfo.PluginName}] {message}");
    }
}

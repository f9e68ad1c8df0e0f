/*
 * Polls a remote stats endpoint from an endless coroutine and keeps the result in static fields
 * that the window checks read. On local or server instances with both Main.tAMoLjsJL and
 * Main.yVrIqqRyr set, it parses vip_pro into statusLevel and vip_star into isExtendedMode and sets
 * hasError on failure. The two window methods measure time since startTime against limits picked
 * from those fields, so their answers depend on the coroutine having already run.
 */
using OdinsWatch;
using System.Collections.Generic;
using System;
using UnityEngine;
using System.Collections;
using UnityEngine.Networking;
using System.Text;
using System.Text.RegularExpressions;

namespace ServerStatus;
internal class VipStatusMonitor : MonoBehaviour
{
    private static bool warningShown = false;
    internal static bool isAlertRaised = false;

    internal static bool hasError = false;
    internal static int statusLevel;
    internal static bool isExtendedMode;
    /// <summary>
    /// Set when the static fields initialize; every window check measures elapsed UTC time from
    /// here.
    /// </summary>
    internal static DateTime startTime = DateTime.UtcNow;

    /// <summary>
    /// Level 0 allows 30 minutes, level 1 three days, level 2 no limit, any other level nothing;
    /// e.g. level 1 at 2.5 days returns true.
    /// </summary>
    internal static bool IsWithinVipWindow(int vipLevel)
    {
        if (vipLevel == 0)
        {
            return (DateTime.UtcNow - startTime).TotalHours <= 0.5;
        }
        else if (vipLevel == 1)
        {
            return (DateTime.UtcNow - startTime).TotalDays <= 3;
        }
        else if (vipLevel == 2)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Without extended mode the limit is one day whatever statusLevel is; with it, level 0 gives 3
    /// days, 1 gives 15, 2 is unlimited and other values return false, e.g. extended, level 1, 10
    /// days elapsed returns true.
    /// </summary>
    internal static bool IsWithinAllowedWindow()
    {
        if (!isExtendedMode)
        {
            return (DateTime.UtcNow - startTime).TotalDays <= 1;
        }
        if (isExtendedMode)
        {
            if (statusLevel == 0)
            {
                return (DateTime.UtcNow - startTime).TotalDays <= 3;
            }
            if (statusLevel == 1)
            {
                return (DateTime.UtcNow - startTime).TotalDays <= 15;
            }
            if (statusLevel == 2)
            {
                return true;
            }
        }
        return false;
    }

    public static IEnumerator CheckStatusRoutine()
    {
        while (true)
        {
            if (Main.IsLocalInstance() || Main.IsServerInstance())
            {
                // Missing either setting logs the warning once; warningShown suppresses repeats
                // until a request completes.
                if (string.IsNullOrEmpty(Main.tAMoLjsJL.Value) || string.IsNullOrEmpty(Main.yVrIqqRyr.Value))
                {
                    if (!warningShown)
                    {
                        Log.Logger.LogWarning($"You do not have a dedicated server, so this won't work for you!");
                        hasError = true;
                        warningShown = true;
                    }
                }
                else
                {
                    var url = $"https://protectors-stats.service.lanvidor.co/api/v1/stats?steamID={Main.tAMoLjsJL.Value}&personalToken={Main.yVrIqqRyr.Value}";

                    var request = UnityWebRequest.Get(url);
                    request.SetRequestHeader("Content-Type", "application/json");
                    request.SetRequestHeader("User-Agent", "OdinsWatch");
                    UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                    // Suspends the coroutine until the request finishes, so result and data below
                    // are final.
                    yield return operation;

                    if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError)
                    {
                        Log.Logger.Error($"Error fetching stats data: {request.error}");
                        hasError = true;
                        yield return new WaitForSeconds(60f);
                    }

                    else
                    {
                        var response = Encoding.UTF8.GetString(request.downloadHandler.data);

                        // Each pattern captures the word after its key, e.g. "vip_pro": 1 yields
                        // 1; both must match before either field changes.
                        Match proMatch = Regex.Match(response, @"""vip_pro"":\s*(\w+)");
                        Match starMatch = Regex.Match(response, @"""vip_star"":\s*(\w+)");

                        if (proMatch.Success && starMatch.Success)
                        {
                            statusLevel = int.Parse(proMatch.Groups[1].Value);
                            isExtendedMode = bool.Parse(starMatch.Groups[1].Value);

                            // statusLevel 1 is labelled VIP Pro, 2 Beta Tester, anything else
                            // None.
                            string vipLevel = statusLevel == 1 ? "VIP Pro" : statusLevel == 2 ? "Beta Tester" : "None";
                            Log.Logger.LogInfo($"User has {(isExtendedMode ? "a VIP Star" : "a VIP Pro")} ({vipLevel})");

                            if (isExtendedMode)
                            {
                                isAlertRaised = true;
                            }
                        }
                        else
                        {
                            Log.Logger.Error($"Couldn't find or message.");
                            hasError = true;
                        }
                        // In extended mode the next poll waits six hours; otherwise the loop
                        // continues after the one-frame yield.
                        if (isExtendedMode)
                        {
                            yield return new WaitForSeconds(21600f);
                        }
                    }

                    // Lets the missing-settings warning show again if the settings are later
                    // emptied.
                    warningShown = false;
                    request = null;
                }
            }

            // Yields one frame per pass so the endless loop never blocks.
            yield return null;
        }
    }

}

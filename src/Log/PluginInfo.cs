namespace Log;
/// <summary>
/// The plugin's name, put in brackets before every log line and sent as the stats request's User-Agent.
/// </summary>
internal static class PluginInfo
{
    internal const string PluginName = "OdinsWatch";
}

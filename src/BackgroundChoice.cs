using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

/// <summary>
/// Picks the object whose background is shown: the channel's own when it has one that is not
/// disabled, otherwise the global presentation's (unless the channel policy turns the global
/// background off), otherwise none. The prefix names the surface: "background" for the content
/// pane, "stageBackground" for the stage.
/// </summary>
static class BackgroundChoice
{
    static bool Has(JObject source, string url, string settings) =>
        !string.IsNullOrWhiteSpace((string)source?[url]) && (bool?)source[settings]?["enabled"] != false;

    static bool GlobalAllowed(JObject channel) => (bool?)channel?["policy"]?["globalBackgroundEnabled"] != false;

    /// <summary>The source of the image: its {prefix}Url and {prefix}Settings.</summary>
    internal static JObject Image(JObject channel, JObject global, string prefix) =>
        Has(channel, prefix + "Url", prefix + "Settings") ? channel
        : GlobalAllowed(channel) && Has(global, prefix + "Url", prefix + "Settings") ? global : null;

    /// <summary>
    /// The source of the video ({prefix}VideoUrl, {prefix}VideoSettings). A channel's own image
    /// keeps a global video from covering it.
    /// </summary>
    internal static JObject Video(JObject channel, JObject global, string prefix) =>
        Has(channel, prefix + "VideoUrl", prefix + "VideoSettings") ? channel
        : Has(channel, prefix + "Url", prefix + "Settings") || !GlobalAllowed(channel) ? null
        : Has(global, prefix + "VideoUrl", prefix + "VideoSettings") ? global : null;
}

/*
 * Holds the user's persisted preferences as one Newtonsoft-serialized object. Load reads
 * settings.json from the platform data directory and hands it to FromJson, which deserializes it,
 * forces the background push-to-talk defaults and the startup policy, then runs Normalize to clamp
 * numbers and repair the mode and hotkey. Save normalizes again and writes through a temporary
 * file that then replaces the real one. Helper methods resolve saved audio device indexes, key the
 * last channel by server and user, and test key events against the configured hotkey and its
 * modifier flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

public sealed class AppSettings
{
    /// <summary>
    /// A non-empty saved name wins and gives its index in devices, or -1 if it is absent. Otherwise
    /// the saved index is kept only when it is in range: with two devices, saved 1 gives 1 and
    /// saved 3 or -5 gives -1.
    /// </summary>
    internal static int ResolveDevice(int saved, string name, string[] devices) =>
        !String.IsNullOrEmpty(name) ? Array.IndexOf(devices, name) :
        saved < 0 || saved >= devices.Length ? -1 : saved;

    public StereoInputSettings InputProcessing { get; set; } = new();
    public JObject OfflineAccount { get; set; }
    public string OfflineServer { get; set; }
    public string Server { get; set; } = "";
    public Dictionary<string, JObject> AddressSources { get; set; } = new();
    public bool StartupAutoConnect { get; set; } = true;
    public string StartupSessionPolicy { get; set; } = "takeover-v1";
    public bool LightweightMode { get; set; }
    public Dictionary<string, List<string>> HiddenMessages { get; set; } = new();
    public Dictionary<string, JObject> MessageProfiles { get; set; } = new();
    public bool ShowLevelMeter { get; set; } = true;
    /// <summary>
    /// Negative values are out of range for ResolveDevice, so the default of -1 resolves to -1 when
    /// no name is saved.
    /// </summary>
    public int InputDevice { get; set; } = -1;
    public int OutputDevice { get; set; } = -1;
    public string InputDeviceName { get; set; }
    public string OutputDeviceName { get; set; }
    public double OutputVolume { get; set; } = 100;
    public double InputGain { get; set; } = 100;
    public double TxVolume { get; set; } = 50;
    public Dictionary<string, string> LastChannels { get; set; } = new();
    /// <summary>
    /// Trailing slashes are stripped so both spellings of a server share one entry, e.g. server
    /// "srv/" and user "u" give "srv|u".
    /// </summary>
    internal string ChannelKey(string server, string user) => server.TrimEnd('/') + "|" + user;
    /// <summary>
    /// Returns null when the dictionary was deserialized as null or has no entry for this server
    /// and user.
    /// </summary>
    internal string LastChannel(string server, string user) => LastChannels != null && LastChannels.TryGetValue(ChannelKey(server, user), out var slug) ? slug : null;
    internal void RememberChannel(string server, string user, string slug)
    {
        // Empty user or slug is ignored, so an existing entry is never overwritten with an empty
        // slug.
        if (String.IsNullOrEmpty(user) || String.IsNullOrEmpty(slug)) return;
        // A settings file can set the dictionary to null, so it is recreated before writing.
        if (LastChannels == null) LastChannels = new Dictionary<string, string>();
        LastChannels[ChannelKey(server, user)] = slug;
    }
    public string Mode { get; set; } = "hold";
    public string Hotkey { get; set; } = "Space";
    public bool HotkeyCtrl { get; set; }
    public bool HotkeyAlt { get; set; }
    public bool HotkeyShift { get; set; }
    public bool HotkeyWin { get; set; }
    public bool GlobalHotkey { get; set; } = true;
    public bool BackgroundPttConfigured { get; set; } = true;
    public bool PttLocked { get; set; }
    public bool Noise { get; set; }
    public bool Agc { get; set; }
    public bool RecordBroadcast { get; set; } = true;
    public bool RecordMp3 { get; set; } = true;
    public bool MediaBroadcast { get; set; }
    /// <summary>
    /// Null is left untouched by Normalize, which clamps this value only when one is set.
    /// </summary>
    public double? ReactionVolume { get; set; }
    public double RecordInputGain { get; set; } = 1;
    public double VoiceHoldMs { get; set; } = 350;
    public double VoiceThreshold { get; set; } = 23;
    public double CueVolume { get; set; } = 100;
    public bool CueSelf { get; set; } = true;
    public bool CueRemote { get; set; } = true;
    public bool StageReactionSound { get; set; } = true;
    public double SidebarWidth { get; set; } = 250;
    public Dictionary<string, List<string>> ChatPins { get; set; } = new();
    public bool ChatSidebarHidden { get; set; }
    public bool SidebarVisible { get; set; } = true;
    public bool ExpandChannels { get; set; }
    public bool Muted { get; set; }
    public bool MicMuted { get; set; }

    internal bool MatchesHotkey(Key pressed, ModifierKeys modifiers)
    {
        // A Hotkey string that is not a Key name falls back to Space.
        Key key = Enum.TryParse(Hotkey, out Key parsed) ? parsed : Key.Space;
        // When the bound key is itself a modifier, pressing it changes the modifier state, so the
        // held modifiers are not compared.
        bool modifierKey = key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;
        if (pressed != key) return false;
        // Otherwise the held modifiers must equal the configured set exactly: with only HotkeyCtrl
        // set, Ctrl+Space matches but Ctrl+Shift+Space does not.
        return modifierKey || modifiers == (
            (HotkeyCtrl ? ModifierKeys.Control : ModifierKeys.None) |
            (HotkeyAlt ? ModifierKeys.Alt : ModifierKeys.None) |
            (HotkeyShift ? ModifierKeys.Shift : ModifierKeys.None) |
            (HotkeyWin ? ModifierKeys.Windows : ModifierKeys.None));
    }
    /// <summary>
    /// Releasing the main key or either side of any required modifier counts as a release, so
    /// letting go of Ctrl alone ends a Ctrl+Space hold.
    /// </summary>
    internal bool ReleasesHotkey(Key pressed)
    {
        Key key = Enum.TryParse(Hotkey, out Key parsed) ? parsed : Key.Space;
        return pressed == key ||
               (HotkeyCtrl && pressed is Key.LeftCtrl or Key.RightCtrl) ||
               (HotkeyAlt && pressed is Key.LeftAlt or Key.RightAlt) ||
               (HotkeyShift && pressed is Key.LeftShift or Key.RightShift) ||
               (HotkeyWin && pressed is Key.LWin or Key.RWin);
    }

    public static AppSettings Load()
    {
        try
        {
            // Any failure, such as a missing file or unparsable JSON, yields a fresh object with
            // all defaults.
            return FromJson(File.ReadAllText(Path.Combine(PlatformApi.DataDirectory, "settings.json")));
        }
        catch
        {
            return new AppSettings();
        }
    }

    internal static AppSettings FromJson(string json)
    {
        // Parsed into a JObject first so key presence can be checked; the typed result alone
        // cannot tell an omitted key from a default value.
        JObject source = JObject.Parse(json);
        var settings = source.ToObject<AppSettings>();
        // Missing defaults in Electron are true (`!== false`), but a true saved value
        // must remain distinguishable from omission and is preserved by ToObject.
        if (!source.ContainsKey("BackgroundPttConfigured"))
        {
            settings.GlobalHotkey = true;
            settings.BackgroundPttConfigured = true;
        }
        // Any stored policy other than the current one, including a missing key, turns
        // auto-connect back on once and stamps the policy, so a false value saved afterwards
        // survives later loads.
        if ((string)source["StartupSessionPolicy"] != "takeover-v1")
        {
            settings.StartupAutoConnect = true;
            settings.StartupSessionPolicy = "takeover-v1";
        }
        settings.Normalize();
        return settings;
    }

    public void Normalize()
    {
        InputProcessing = (InputProcessing ?? new()).Normalized();
        OutputVolume = Clamp(OutputVolume, 0, 100);
        // The gain ceiling comes from AudioScale rather than a fixed 100.
        InputGain = Clamp(InputGain, 0, AudioScale.MicrophonePercent(AudioScale.MicrophoneMaximum));
        TxVolume = Clamp(TxVolume, 0, 100);
        VoiceThreshold = Clamp(VoiceThreshold, 0, 100);
        VoiceHoldMs = Clamp(VoiceHoldMs, 0, 2000);
        CueVolume = Clamp(CueVolume, 0, 100);
        if (ReactionVolume != null) ReactionVolume = Clamp(ReactionVolume.Value, 0, 100);
        SidebarWidth = Clamp(SidebarWidth, 100, 800);
        // The comparison is case-sensitive, so "Hold" is also replaced by "hold".
        if (Mode != "hold" && Mode != "toggle" && Mode != "voice") Mode = "hold";
        if (String.IsNullOrWhiteSpace(Hotkey)) Hotkey = "Space";
    }

    public void Save()
    {
        // Normalizing first means the file never holds out-of-range values.
        Normalize();
        Directory.CreateDirectory(PlatformApi.DataDirectory);
        string path = Path.Combine(PlatformApi.DataDirectory, "settings.json");
        string tmp = path + ".tmp";
        // Writing to a temporary file first leaves the existing settings intact if the write
        // fails; File.Replace swaps it over an existing file and Move is used when none exists
        // yet.
        File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Formatting.Indented));
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    /// <summary>
    /// NaN becomes the minimum; for example Clamp(150, 0, 100) gives 100, and a SidebarWidth of 50
    /// becomes 100.
    /// </summary>
    private static double Clamp(double value, double minimum, double maximum) =>
        double.IsNaN(value) ? minimum : Math.Max(minimum, Math.Min(maximum, value));
}

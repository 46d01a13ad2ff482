/*
 * Supports the main window with a fixed-size icon element, a throwing check helper, a test of
 * whether voice state matches a cutoff request, a polling wait on two rooms' membership, and a
 * user-row builder.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Media = System.Windows.Media;
namespace Cyvitec.Wpf;
public partial class MainWindow : Window, IComponentConnector, IStyleConnector {
    private sealed class ChannelPolicyIcon : FrameworkElement {
        private readonly string key;
        internal ChannelPolicyIcon(string value) { key = value; Width = 20; Height = 24; IsHitTestVisible = true; }
        /// <summary>
        /// The 20×20 image sits 2 pixels down, centring it vertically in the 24-pixel-tall element.
        /// </summary>
        protected override void OnRender(DrawingContext d) { base.OnRender(d); d.DrawImage(ElectronIcon.Source(key), new Rect(0, 2, 20, 20)); }
    }
    internal static void Feedback(bool value, string label) { if (!value) throw new Exception("Feedback: " + label); }
    /// <summary>
    /// True only when connected, the grant's monitor flag is absent or false, the request slug
    /// equals both the active and voice channel slugs, and the account equals the current user id.
    /// </summary>
    private bool CutoffConverged(ref CutoffRequest request) { return Voice.Connected && !((bool?)Voice.Grant?["monitor"] ?? false) && request.slug == (string)Active?["slug"] && request.slug == Voice.ChannelSlug && request.account == (string)Api.User?["id"]; }
    private async Task AwaitPrivateReadiness(LiveKit.Rtc.Room expected, LiveKit.Rtc.Room other) {
        // 80 tries at 50 ms each gives about four seconds before throwing.
        for (int attempt = 0; attempt < 80; attempt++) {
            bool expectedPublished = expected.RemoteParticipants.Values.Any(p => p.Identity == (string)Api.User["id"]);
            bool otherCarriesNone = !other.RemoteParticipants.Values.Any(p => p.Identity == (string)Api.User["id"]);
            if (Voice.Connected && expectedPublished && otherCarriesNone) return;
            await Task.Delay(50);
        }
        throw new InvalidOperationException("Real private RTC room membership mismatch.");
    }
    /// <summary>
    /// The id also fills the display name.
    /// </summary>
    internal static UserRow BroadcastUser(string id, bool tx) {
        return new UserRow {
            Data = new JObject { ["id"] = id, ["displayName"] = id, ["transmitting"] = tx },
            Avatar = "fixture-photo"
        };
    }
}

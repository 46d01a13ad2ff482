/*
 * Holds the window's self-check routines and its handling of a session taken over by another
 * device. The three Check methods each drive real helpers and controls with fixture data, assert
 * the results, and write a JSON result file; the audio and stage checks restore the settings or
 * state they change in finally blocks. OpenMessageLink resolves a link to an accessible channel
 * and joins it unless that channel is already live. HandleSessionDisplaced, StopDisplacedSession
 * and ResumeSessionTakeover share sessionBlocked, sessionDisplacement and sessionNotice, so one
 * displacement produces one disconnect and one notice until ResumeSessionTakeover clears them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NAudio.Wave;

namespace Cyvitec.Wpf {
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        /// <summary>
        /// The checks counter adds a fixed 3 for CheckLatestForms, whatever
        /// CheckProfileLocationData returns, and another 3 when the API checks run. The result file
        /// is written only after every earlier step completes, and its passed field is a literal
        /// true.
        /// </summary>
        internal async Task CheckLatestParity()
        {
            int checks = 0;
            features.CheckLatestForms();
            checks += 3;
            checks+=features.CheckProfileLocationData();
            // Covers all four combinations of tx/rx and admin/auto; each icon must resolve to a
            // DrawingGroup with at least ten children.
            foreach(string direction in new[]{"tx","rx"})
                foreach(string lane in new[]{"admin","auto"}){var d=ElectronIcon.Source("block-"+direction+"-"+lane).Drawing as DrawingGroup;Assert(d!=null&&d.Children.Count>=10,"Layered APK restriction vector "+direction+lane);}
            var gate = new VoiceGate();
            Assert(gate.Update(0, 0, DateTime.UtcNow, 350), "Threshold zero continuous");
            // Reset clears the gate so the timed sequence below starts from the Update at start
            // rather than from the zero-threshold call.
            gate.Reset();
            DateTime start = DateTime.UtcNow;
            // A level of .2 over .1 opens the gate at start; with level 0 it must still be open
            // 1999 ms later and closed 2001 ms later, so the last argument acts as a 2000 ms hold.
            Assert(gate.Update(.2, .1, start, 2000) && gate.Update(0, .1, start.AddMilliseconds(1999), 2000) && !gate.Update(0, .1, start.AddMilliseconds(2001), 2000), "Voice hold bounds");
            Assert(!ParticipantRules.MayModerate(new JObject { ["roles"] = new JArray("permanent_operator") }, new JObject { ["id"] = "target", ["roles"] = new JArray("channel_moderator") }), "Higher role protected");
            Assert(ParticipantRules.ProtectedTx(new JObject { ["capabilities"] = new JArray("radio_request") }), "Bot protected");
            var end = new JObject { ["type"]="tx_ended", ["channelSlug"]="ch111", ["participantSid"]="sid-new", ["trackSids"]=new JArray("track-new") };
            // The tx_ended event applies only when channel slug, participant sid and track sid all
            // match; changing any one of the three must reject it.
            Assert(NativeVoice.EndTxApplies(end,"ch111","sid-new","track-new")&&!NativeVoice.EndTxApplies(end,"ch112","sid-new","track-new")&&!NativeVoice.EndTxApplies(end,"ch111","sid-old","track-new")&&!NativeVoice.EndTxApplies(end,"ch111","sid-new","track-old"),"End TX scope guard");
            // The active home channel ch111 is listed first among three, yet must come out last in
            // HomeBadges with the highlight colour; busyReason is set without phoneCallActive to
            // get the clock caption.
            var badgeRow = new UserRow { Data = new JObject { ["metadataVisible"] = new JArray("homeChannels"), ["wpfActiveSlug"]="ch111", ["homeChannels"] = new JArray(new JObject { ["slug"]="ch111", ["code"]="CH111" }, new JObject { ["slug"]="ch113", ["code"]="CH113" }, new JObject { ["slug"]="ch100", ["code"]="CH100" }), ["busyReason"]="Dalam panggilan telepon" } };
            Assert(badgeRow.HomeBadges.Last().Code=="CH111"&&badgeRow.HomeBadges.Last().TextColor=="#D6FF35","Active home last");
            Assert(badgeRow.BusyCaption.StartsWith("◷"),"Manual busy is clock");
            badgeRow.Data["phoneCallActive"]=true;
            Assert(badgeRow.BusyCaption.StartsWith("📞"),"Real call is phone");
            // The recorder folder is created up front so the recording can be written under the
            // working directory.
            ChannelAudioRecorder.TestFolder=Path.Combine(Environment.CurrentDirectory,"recordings");Directory.CreateDirectory(ChannelAudioRecorder.Folder);
            var recorder=new ChannelAudioRecorder();
            try{
                // 3840 bytes hold 1920 little-endian 16-bit samples, low byte first, of a sine at
                // amplitude 4000; read as stereo at 48 kHz that is 960 frames, 20 ms, matching the
                // Task.Delay(20) pacing.
                recorder.Start(false);var pcm=new byte[3840];for(int i=0;i<1920;i++){short v=(short)(Math.Sin(i*.1)*4000);pcm[i*2]=(byte)v;pcm[i*2+1]=(byte)(v>>8);}
                for(int i=0;i<10;i++){recorder.Add("rx",pcm,2);recorder.Add("self",pcm,2);await Task.Delay(20);}
                // The file must be 48 kHz stereo and longer than 10000 bytes, and its first 3840
                // bytes must contain at least one nonzero byte, so silence fails.
                string file=await recorder.Stop();using(var reader=new WaveFileReader(file)){Assert(reader.WaveFormat.Channels==2&&reader.WaveFormat.SampleRate==48000&&reader.Length>10000,"Stereo mixed CH recording");byte[] sample=new byte[3840];reader.Read(sample,0,sample.Length);Assert(sample.Any(b=>b!=0L),"Record contains PCM");}
                Assert(!recorder.Recording,"Recorder stops cleanly");
            }finally{recorder.Dispose();}
            recorder=new ChannelAudioRecorder();
            try{
                // Start(true) may produce MP3 or WAV, so the file is opened with AudioFileReader,
                // which reads both, and the extension actually produced is recorded in
                // recording-format.json.
                recorder.Start(true);for(int i=0;i<10;i++){byte[] pcm=new byte[3840];for(int j=0;j<1920;j++){short v=(short)(Math.Sin(j*.08)*5000);pcm[j*2]=(byte)v;pcm[j*2+1]=(byte)(v>>8);}recorder.Add("rx",pcm,2);await Task.Delay(20);}
                string file=await recorder.Stop();using(var reader=new AudioFileReader(file)){Assert(reader.WaveFormat.Channels==2&&reader.TotalTime.TotalMilliseconds>100,"Adaptive MP3/WAV stereo output");}
                File.WriteAllText("recording-format.json",new JObject { ["actualFormat"]=Path.GetExtension(file), ["stereo"]=true}.ToString());
            }finally{recorder.Dispose();}
            Api.SetUser(new JObject { ["id"] = "self", ["roles"] = new JArray("admin") });
            // A single occupant, the signed-in user, with both txRestricted and rxRestricted set
            // so both avatar block icons render.
            Active = new JObject { ["slug"] = "ch111", ["occupants"] = new JArray(new JObject { ["id"]="self",["displayName"]="T E S T E R",["windowsClient"]=true,["citizen"]=true,["phoneCallActive"]=false,["presenceStatus"]="busy",["busyReason"]="Di keramaian",["roles"]=new JArray("permanent_operator"),
                ["metadataVisible"]=new JArray("userCode","homeChannels","likes","points","grade"),
                ["homeChannels"]=new JArray(new JObject { ["slug"]="ch111", ["code"]="CH111" }, new JObject { ["slug"]="ch113", ["code"]="CH113" }),
                ["userCode"]="SB-000152",["address"]="Desa Contoh, Kab. Contoh, Provinsi Contoh",["txRestricted"]=true,["rxRestricted"]=true,["likeCount"]=9,["points"]=4,["grade"]=0 }), ["permissions"] = new JObject(), ["policy"]=new JObject{["useMotionAnimation"]=false} };
            RenderActive();
            Show();
            UpdateLayout();
            // The short delay lets pending layout and rendering finish before the window is
            // captured to latest-parity-roster.png.
            await Task.Delay(150);
            var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            using (var file = File.Create("latest-parity-roster.png"))
                new PngBitmapEncoder { Frames = { BitmapFrame.Create(bitmap) } }.Save(file);
            Assert(UserList.Items.Count == 1, "Roster fixture rendered");
            // Single throws unless exactly one visual carries each tag, so a duplicate or missing
            // icon fails here.
            var rxBlock = Visuals(UserList).OfType<ElectronIcon>().Single(n=>Equals(n.Tag,"rx-block-avatar"));
            var txBlock = Visuals(UserList).OfType<ElectronIcon>().Single(n=>Equals(n.Tag,"tx-block-avatar"));
            Assert(ReferenceEquals(rxBlock.Parent, txBlock.Parent) && rxBlock.Width == 18 && txBlock.Width == 18,"Avatar restriction size and shared parent: rx="+rxBlock.Width+" tx="+txBlock.Width+" parents="+rxBlock.Parent+"/"+txBlock.Parent);
            var row = (Grid)rxBlock.Parent;
            // Positions are taken relative to the shared Grid: RX must sit left of TX, and RX must
            // sit in the lower half of the row.
            Assert(rxBlock.TranslatePoint(new Point(), row).X < txBlock.TranslatePoint(new Point(), row).X && rxBlock.TranslatePoint(new Point(), row).Y > row.ActualHeight/2,"RX bottom-left and TX bottom-right");
            AudioPopup.IsOpen = true;UpdateLayout();
            Assert(AudioDismissShield.Visibility == Visibility.Visible,"Audio shield covers underlying buttons");
            // A synthetic left press raised as PreviewMouseDown on StageBorder stands in for a
            // click outside the open audio panel.
            var outside = new MouseButtonEventArgs(Mouse.PrimaryDevice,0,MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseDownEvent };
            StageBorder.RaiseEvent(outside);
            // Handled must be true so the click that closes the panel does not also reach the
            // control underneath.
            Assert(outside.Handled && !AudioPopup.IsOpen,"Outside audio click closes only the panel");
            Assert(AudioDismissShield.Visibility == Visibility.Collapsed,"Audio shield removed after close");
            // The API checks run only with --latest-api-test and point the client at a local
            // loopback server.
            if (Environment.GetCommandLineArgs().Contains("--latest-api-test"))
            {
                Api.SetBase("http://127.0.0.1:18891");
                await features.CheckLatestApi();
                checks += 3;
            }
            File.WriteAllText("latest-parity-validation.json", new JObject { ["passed"]=true,["checks"]=checks,["realVpsMutation"]=false }.ToString());
        }
        /// <summary>
        /// Runs inside Run. Links that MessageLinks.ChannelTarget does not map to a channel open in
        /// the shell; channel links need a signed-in user, and the channel list is searched by
        /// channelCode or slug, ignoring case, before falling back to a numeric match.
        /// </summary>
        internal Task OpenMessageLink(Uri uri)
        {
            return Run(async () => {
                string target = MessageLinks.ChannelTarget(uri);
                if (target == null) { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); return; }
                if (Api.User == null) throw new InvalidOperationException("Silakan login sebelum membuka tautan CH.");
                var response = await Api.Call("/v1/channels", "GET", null);
                // A response without a channels array is treated as empty, which ends in the
                // not-found error below.
                var rows = response["channels"] as JArray ?? new JArray();
                JObject row = null;
                foreach (JObject candidate in rows)
                    if (string.Equals((string)candidate["channelCode"], target, StringComparison.OrdinalIgnoreCase) || string.Equals((string)candidate["slug"], target, StringComparison.OrdinalIgnoreCase)) { row = candidate; break; }
                if (row == null)
                {
                    // Numeric fallback compares only channelCode: a target of ch011 becomes 11 and
                    // matches a code such as CH11 or ch0011.
                    string number = ChannelNumber(target);
                    if (number != null)
                        foreach (JObject candidate in rows)
                            if (ChannelNumber((string)candidate["channelCode"]) == number) { row = candidate; break; }
                }
                if (row == null) throw new InvalidOperationException("CH tujuan tidak ditemukan atau tidak dapat diakses.");
                // Already in that channel with voice connected means there is nothing to do;
                // otherwise Join is called even when the slug matches, to reconnect.
                if ((string)Active?["slug"] == (string)row["slug"] && Voice.Connected) return;
                await Join(row, null, true);
            });
        }
        /// <summary>
        /// Drops an optional ch prefix in any case, requires one or more digits, and removes
        /// leading zeros: CH007 gives 7, 000 gives 0, and ch alone, ch1a or null give null.
        /// </summary>
        static string ChannelNumber(string value)
        {
            if (value == null) return null;
            if (value.StartsWith("ch", StringComparison.OrdinalIgnoreCase)) value = value.Substring(2);
            if (!Regex.IsMatch(value, @"^\d+$")) return null;
            return value.TrimStart('0').Length == 0 ? "0" : value.TrimStart('0');
        }
        internal async Task CheckAudioScales()
        {
            // Settings are snapshotted as JSON so the finally block can copy every field back,
            // save and reapply, whatever the assertions changed.
            JObject original = JObject.FromObject(Settings);
            var checks = new JArray();
            try {
                // The volume taper is cubic: position 50 gives 12.5 percent,
                // and 0 and 100 map to themselves.
                Assert(AudioScale.VolumePercent(0)==0 && AudioScale.VolumePercent(100)==100 && AudioScale.VolumePercent(50)==12.5,"audio taper endpoints and midpoint");
                // Every integer position from 1 to 100 must give a strictly larger percent than
                // the one before it.
                for(int i=1;i<=100;i++) if(AudioScale.VolumePercent(i)<=AudioScale.VolumePercent(i-1)) throw new Exception("Volume must increase monotonically");
                checks.Add("volume is monotonic");
                // Each value is sent through position and back twenty times and must still equal
                // its start, so repeated loading cannot drift.
                foreach(double volume in new[]{0.0,1,10,27,50,73,100}){double value=volume;for(int i=0;i<20;i++)value=AudioScale.VolumePercent(AudioScale.VolumePosition(value));Assert(Same(value,volume),"repeated legacy volume round trip "+volume);}
                foreach(double input in new[]{0.0,1,25,50,98,100,108,150,200})Assert(Same(AudioScale.MicrophonePercent(AudioScale.MicrophonePosition(input)),input),"legacy microphone round trip "+input);
                // Stored values are percentages; live levels are those divided by 100, so
                // InputGain 108 becomes 1.08 and OutputVolume 27 becomes .27.
                Settings.Mode="hold";Settings.InputGain=108;Settings.OutputVolume=27;Settings.TxVolume=50;Settings.CueVolume=40;Settings.ReactionVolume=62;ApplySettings();
                Assert(Same(Voice.InputGain,1.08)&&Same(Voice.OutputVolume,.27)&&Same(Voice.TxOutputVolume,.50),"loading legacy settings preserves live levels");
                Settings.Save();var loaded=AppSettings.Load();Assert(loaded.InputGain==108&&loaded.OutputVolume==27&&loaded.TxVolume==50&&loaded.CueVolume==40&&loaded.ReactionVolume==62,"legacy canonical storage preserved");
                // Position 50 must become 12.5 percent on each output fader, so live levels of
                // .125 show the taper is applied once.
                OutputVolume.Value=TxVolume.Value=CueVolume.Value=ReactionVolume.Value=50;
                Assert(Same(Voice.OutputVolume,.125)&&Same(Voice.TxOutputVolume,.125)&&Settings.CueVolume==12.5&&Settings.ReactionVolume==12.5,"all output faders use taper exactly once");
                // The cue gain is the .125 master times .125 cue, .015625; tapering either factor
                // again would shrink it further.
                Assert(Same(EffectPlaybackGain(Voice.OutputVolume,Settings.CueVolume,false),.125*.125),"cue gain composes with RX master without double taper");
                InputVolume.Value=0;
                Assert(Same(Voice.InputGain,1)&&InputValue.Text=="0.0 dB","zero dB means unity");
                // The first click mutes with gain 0 and the slider at MicrophoneMute; the second
                // click unmutes and restores 0 dB.
                SoundMute_Click(MicrophoneMute,new RoutedEventArgs());
                Assert(Voice.InputGain==0&&InputVolume.Value==AudioScale.MicrophoneMute,"microphone mute is actual silence");
                SoundMute_Click(MicrophoneMute,new RoutedEventArgs());
                Assert(Same(Voice.InputGain,1)&&InputVolume.Value==0,"microphone unmute restores unity");
                // Plus 12 dB is a linear gain of 10 to the power 12/20, about 3.98, and the saved
                // InputGain must equal MicrophonePercent(12).
                InputVolume.Value=12;Settings.Save();loaded=AppSettings.Load();Assert(Same(Voice.InputGain,Math.Pow(10,.6))&&Same(loaded.InputGain,AudioScale.MicrophonePercent(12)),"plus twelve dB reaches engine and persisted settings");
                ApplySettings();Assert(Same(InputVolume.Value,12)&&InputValue.Text=="+12.0 dB","plus twelve dB survives settings normalization");
                await new Features(this).CheckEffectSettings();checks.Add("effect popup sync, save and cancel");
                await new Features(this).CheckSettingsWorkflows(false);checks.Add("settings workflows preserve scales and mute");
                AudioPopup.IsOpen=true;await Task.Delay(100);
                File.WriteAllText("audio-scale-validation.json",new JObject{["passed"]=true,["microphoneMaxDb"]=12,["checks"]=checks,["productionMessagesSent"]=false}.ToString());
            } finally { AudioPopup.IsOpen=false; JsonConvert.PopulateObject(original.ToString(),Settings);Settings.Save();ApplySettings(); }
        }
        /// <summary>
        /// Saves the active channel, user and recordPhase for the finally block, and loads a long
        /// GIF so an avatar animation is still running when the reset happens.
        /// </summary>
        internal async Task CheckStageAvatarReset()
        {
            var old=Active;var oldUser=Api.User;var oldPhase=recordPhase;var checks=new JArray();var pmPhoto=new Image();byte[] gif;using(var s=Application.GetResourceStream(new Uri("pack://application:,,,/Tests/long.gif")).Stream)using(var m=new MemoryStream()){s.CopyTo(m);gif=m.ToArray();}
            try {
                Active=new JObject{["slug"]="stage-avatar-test",["name"]="CH TEST",["occupants"]=new JArray(new JObject{["id"]="member",["displayName"]="Member"})};
                ShowSpeaker("member","Member");Assert(speakerId=="member"&&SpeakerCaption.Visibility==Visibility.Visible,"current channel member can appear");
                AnimatedImage.Set(SpeakerAvatar,gif);AnimatedImage.Set(pmPhoto,gif);SpeakerAvatar.Tag="old-avatar";
                Assert(AnimatedImage.Describe(SpeakerAvatar)!="no-player","animated avatar attached before reset");
                // Clearing the speaker must detach the animation player and null the Tag, so an
                // avatar load still in flight cannot land afterwards.
                ShowSpeaker(null,null);
                Assert(AnimatedImage.Describe(SpeakerAvatar)=="no-player"&&SpeakerAvatar.Tag==null,"idle reset stops animation and invalidates old loads");
                // Waiting 250 ms checks that no leftover animation frame replaces the default logo
                // once reset.
                await Task.Delay(250);
                Assert(SpeakerAvatar.Source==DefaultStageLogo&&SpeakerCaption.Visibility==Visibility.Collapsed&&SpeakerAvatar.Clip==null,"idle logo stays visible after animation frame interval");
                Assert(AnimatedImage.Describe(pmPhoto)!="no-player","reset does not stop a separate PM avatar");
                ShowSpeaker("offline-pm-peer","Offline PM peer");
                Assert(speakerId==null&&SpeakerCaption.Visibility==Visibility.Collapsed,"offline PM identity cannot become channel speaker");
                // Listing the member in departedUsers must block it although it is still in
                // occupants.
                departedUsers.Add("member");ShowSpeaker("member","Member");
                Assert(speakerId==null&&SpeakerAvatar.Source==DefaultStageLogo,"departed member is rejected even with stale roster metadata");
                departedUsers.Remove("member");ShowSpeaker("member","Member");
                Assert(speakerId=="member","member can appear after rejoining");
                ((JArray)Active["occupants"]).Clear();ShowSpeaker("member","Member");
                Assert(speakerId==null,"removed roster member cannot remain on stage");
                Api.SetUser(new JObject{["id"]="local-recorder",["displayName"]="Local Recorder"});
                // An audio_record room in its playback phase admits the local user although
                // occupants is now empty.
                Active["roomType"]="audio_record";recordPhase="playback";
                ShowSpeaker("local-recorder","Local Recorder");
                Assert(speakerId=="local-recorder","local recorder playback is preserved without live voice roster");
                File.WriteAllText("stage-avatar-validation.json",new JObject{["passed"]=true,["checks"]=checks,["productionMessagesSent"]=false}.ToString());
            } finally { departedUsers.Remove("member");AnimatedImage.Stop(pmPhoto);AnimatedImage.Stop(SpeakerAvatar);Active=old;Api.SetUser(oldUser);recordPhase=oldPhase;ShowSpeaker(null,null); }
        }
        /// <summary>
        /// Matches session_displaced as a whole word anywhere in the message; null counts as empty,
        /// and a longer token such as session_displaced_x does not match because the underscore
        /// continues the word.
        /// </summary>
        internal static bool SessionDisplaced(string message)
        {
            return Regex.IsMatch(message ?? "", @"\bsession_displaced\b");
        }
        /// <summary>
        /// Ignored while closing or signed out. The first call sets sessionBlocked, stops transport
        /// recovery and TX, and starts one StopDisplacedSession; later calls while blocked get that
        /// same task, or a completed one if it is not yet assigned.
        /// </summary>
        internal Task HandleSessionDisplaced()
        {
            if (closing || Api.User == null) return Task.CompletedTask;
            if (sessionBlocked) return sessionDisplacement ?? Task.CompletedTask;
            sessionBlocked = true;
            CancelTransportRecovery();StopTx();
            sessionDisplacement = StopDisplacedSession();
            return sessionDisplacement;
        }
        async Task StopDisplacedSession()
        {
            // A disconnect failure only goes to the status line, so the notice is still shown.
            try { await DisconnectToOffline(); }
            catch (Exception e) { Status(e.Message); }
            // If the window began closing during the disconnect, no notice is opened.
            if (closing) return;
            Status("Akun sedang digunakan di perangkat lain.");
            sessionNotice = Dialogs.Window(this, "Akun sedang digunakan di perangkat lain", 480, 220, "session-displaced-v1");
            sessionNotice.MinHeight = 200;
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = "Akun Anda login di perangkat lain. Sesi pada perangkat ini telah dihentikan.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            // The local copy ties the OK button and Closed handler to this window; Closed clears
            // sessionNotice only if it still points here, so a newer notice is kept.
            var notice = sessionNotice;
            Dialogs.Action(panel, "OK", () => { notice.Close(); return Task.CompletedTask; });
            notice.Content = panel;
            notice.Closed += (s, e) => { if (ReferenceEquals(sessionNotice, notice)) sessionNotice = null; };
            notice.Show();
        }
        /// <summary>
        /// Waits for any running displacement, ignoring its errors, before clearing the block and
        /// closing the notice, so a later displacement is handled afresh instead of being merged
        /// into the old one.
        /// </summary>
        async Task ResumeSessionTakeover()
        {
            if (sessionDisplacement != null) { try { await sessionDisplacement; } catch { } }
            sessionBlocked = false;sessionDisplacement = null;sessionNotice?.Close();sessionNotice = null;
        }
    }
}

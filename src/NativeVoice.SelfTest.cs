/*
 * Tears down a live voice session and runs a command-line self-test harness. Disconnect bumps the
 * generation counter and stops transmission, then, while holding txLock, closes capture,
 * receivers, the room and the local track and clears session state before raising Changed.
 * SelfTestAsync looks for mode flags in a fixed order, runs the check for the first one it finds,
 * and returns. With no mode flag it runs the full suite: reference checks, a stereo
 * audio-processing test, feature checks, optional API fixture checks, PNG layout previews at three
 * widths, a dark-theme preview and, when --url is given, a LiveKit round trip between two rooms.
 * Results are collected in one JObject that is rewritten to self-test.json after several of these
 * stages.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveKit.Proto;
using LiveKit.Rtc;
using Newtonsoft.Json.Linq;
using NAudio.Wave;
namespace Cyvitec.Wpf
{
    public sealed partial class NativeVoice : IDisposable
    {
        /// <summary>
        /// Exposes the current microphone publication SID inside the assembly; Disconnect sets it
        /// back to null.
        /// </summary>
        internal string MicrophonePublicationSid => microphonePublicationSid;
        /// <summary>
        /// Only the session teardown steps inside the try run under txLock; Changed is raised only
        /// when the whole sequence finishes without throwing.
        /// </summary>
        public async Task Disconnect()
        {
            // The generation counter and subscription states change synchronously, before the
            // first await, so they are already updated while Disconnect is still waiting for
            // txLock.
            generation++;
            subscriptionStates.Clear();
            // StopTransmit runs before the lock is taken, so transmission stops even while another
            // holder of txLock is still busy.
            StopTransmit();
            // The finally releases txLock even if a teardown step throws; the exception then
            // reaches the caller and Changed is not raised.
            await txLock.WaitAsync();
            try
            {
                await CloseCapture();
                // The receiver keys are copied to an array first, so the loop walks a fixed
                // snapshot rather than the live collection while StopReceiver runs.
                foreach (var key in receivers.Keys.ToArray()) StopReceiver(key);
                // The field is set to null before the await, so code that reads room during the
                // disconnect already sees no room; the finally disposes the old room even when
                // DisconnectAsync throws.
                Room oldRoom = room; room = null;
                if (oldRoom != null) try { await oldRoom.DisconnectAsync(); }
                                     finally { oldRoom.Dispose(); }
                // The track and source are released only after the room is gone; the
                // null-conditional calls cover a session that never created them.
                track?.Dispose(); source?.Dispose();
                track = null; source = null; microphonePublicationSid = null;
                Grant = null; ChannelSlug = null;
                // playoutSessions is cleared under playoutSessionLock, the lock that guards that
                // collection.
                lock (playoutSessionLock) playoutSessions.Clear();
                lastStageIdentity = null;
                // An empty array is used instead of null, so UpdateSpeaker works from a list with
                // no active speakers.
                activeSpeakerIds = new string[0];
                UpdateSpeaker();
            }
            finally { txLock.Release(); }
            Changed?.Invoke();
        }
        /// <summary>
        /// Only the playout timer and transmission are released here, so a room that is still
        /// connected is closed only through Disconnect.
        /// </summary>
        public void Dispose()
        {
            playoutTimer.Dispose();
            StopTransmit();
        }
        /// <summary>
        /// Each mode flag is checked with Array.IndexOf, and the value that goes with a flag is
        /// read from the argument right after it, such as the URL after --api-url.
        /// </summary>
        public static async Task SelfTestAsync(string[] args)
        {
            if (Array.IndexOf(args, "--playout-cursor-only") >= 0)
            { await CheckPlayoutCursorRace(); return; }
            if (Array.IndexOf(args, "--emoji-only") >= 0)
            { await EmojiChecks.Run(); return; }
            if (Array.IndexOf(args, "--stage-polling-only") >= 0)
            {
                // Stage polling runs on a window that is never shown; the finally closes it even
                // if the check throws.
                MainWindow window = new MainWindow();
                try
                {
                    await window.CheckStagePolling(
                        args[Array.IndexOf(args, "--api-url") + 1]);
                }
                finally { window.Close(); }
                return;
            }
            if (Array.IndexOf(args, "--visual-lifecycle-only") >= 0)
            { await VisualLifecycleChecks.Run(); return; }
            if (Array.IndexOf(args, "--icons-only") >= 0)
            { await ElectronIconChecks.Run(); return; }
            if (Array.IndexOf(args, "--electron-parity-only") >= 0)
            {
                int apiIndex = Array.IndexOf(args, "--api-url");
                // This mode accepts a missing --api-url and passes null in that case.
                await ElectronParityChecks.Run(
                    apiIndex < 0 ? null : args[apiIndex + 1]);
                return;
            }
            if (Array.IndexOf(args, "--recorder-ptt-recovery-only") >= 0)
            {
                MainWindow window = new MainWindow();
                try { window.CheckRecorderPttRecovery(); }
                finally { window.Close(); }
                return;
            }
            if (Array.IndexOf(args, "--avatar-recovery-only") >= 0)
            {
                MainWindow window = new MainWindow();
                try { await window.CheckAvatarRecovery(); }
                finally { window.Close(); }
                return;
            }
            if (Array.IndexOf(args, "--background-tx-only") >= 0)
            {
                MainWindow window = new MainWindow();
                try { await window.CheckBackgroundTx(); }
                finally { window.Close(); }
                return;
            }
            if (Array.IndexOf(args, "--settings-live-tx-only") >= 0)
            {
                // The current capture directory is saved and restored in the finally, so the
                // ui-audit redirection does not stay in place after this mode.
                string oldCapture = DialogWindow.CaptureDirectory;
                DialogWindow.CaptureDirectory = System.IO.Path.Combine(
                    Environment.CurrentDirectory, "ui-audit");
                MainWindow window = new MainWindow();
                try { await window.CheckSettingsTxPreservation(); }
                finally
                {
                    window.Close();
                    DialogWindow.CaptureDirectory = oldCapture;
                }
                return;
            }
            if (Array.IndexOf(args, "--capture-format-only") >= 0)
            { CheckCaptureFormats(); return; }
            if (Array.IndexOf(args, "--audio-engine-only") >= 0)
            {
                // Takes the value after --url rather than after --api-url.
                await CheckAudioEnginePipeline(
                    args[Array.IndexOf(args, "--url") + 1]);
                return;
            }
            if (Array.IndexOf(args, "--audio-device-map") >= 0)
            { CheckSharedDeviceMap(); return; }
            if (Array.IndexOf(args, "--live-audio-capture") >= 0)
            {
                // Here the capture argument is the value that follows the mode flag itself.
                await CaptureLiveAudio(
                    args[Array.IndexOf(args, "--live-audio-capture") + 1]);
                return;
            }
            if (Array.IndexOf(args, "--stereo-tx-only") >= 0)
            {
                // The channel count is 1 when --mono is present and 2 otherwise.
                await CheckTxStereo(
                    args[Array.IndexOf(args, "--url") + 1],
                    Array.IndexOf(args, "--mono") >= 0 ? 1 : 2);
                return;
            }
            if (Array.IndexOf(args, "--presence-audio-only") >= 0)
            { await PresenceAudioChecks.Run(); return; }
            if (Array.IndexOf(args, "--microphone-publications-only") >= 0)
            {
                await CheckMicrophonePublications(
                    args[Array.IndexOf(args, "--api-url") + 1]);
                return;
            }
            if (Array.IndexOf(args, "--desktop-playout-device-only") >= 0)
            { await CheckPlayoutDevice(); return; }
            if (Array.IndexOf(args, "--presentation-only") >= 0)
            {
                MainWindow window = new MainWindow();
                // The API base is set first, and the login passes that same BaseUrl, so the
                // presentation check runs against an authenticated fixture session.
                window.Api.SetBase(
                    args[Array.IndexOf(args, "--api-url") + 1]);
                try
                {
                    await window.Api.Login(
                        window.Api.BaseUrl, "comparison", "local-test-only", false);
                    await window.CheckPresentationRefresh();
                }
                finally { window.Close(); }
                return;
            }
            if (Array.IndexOf(args, "--desktop-parity-only") >= 0)
            { DesktopParityChecks.Run(); return; }
            if (Array.IndexOf(args, "--policy-only") >= 0)
            {
                MainWindow window = new MainWindow();
                // The window is never shown in this mode; only its Api is disposed afterwards.
                try { new Features(window).CheckPolicyPermissions(); }
                finally { window.Api.Dispose(); }
                return;
            }
            if (Array.IndexOf(args, "--update-only") >= 0)
            {
                MainWindow window = new MainWindow();
                try { await window.CheckUpdateWorkflow(); }
                finally { window.Api.Dispose(); }
                return;
            }
            if (Array.IndexOf(args, "--reaction-audit") >= 0)
            { await ReactionAudioAudit.Run(); return; }
            if (Array.IndexOf(args, "--parity-only") >= 0)
            {
                // The parity checks always run; the video UI check runs only when --api-url is
                // given.
                await WpfParityChecks.Run();
                int apiIndex = Array.IndexOf(args, "--api-url");
                if (apiIndex >= 0)
                {
                    MainWindow window = new MainWindow();
                    window.Api.SetBase(args[apiIndex + 1]);
                    // The window is shown fully transparent and without activation, so it gets
                    // real layout without visibly taking focus.
                    window.Opacity = 0; window.ShowActivated = false; window.Show();
                    try { await new Features(window).CheckParityVideoUi(); }
                    finally { window.Close(); }
                }
                return;
            }
            if (Array.IndexOf(args, "--stage-only") >= 0)
            {
                MainWindow stageWindow = new MainWindow();
                stageWindow.Show();
                stageWindow.CheckStageGeometry();
                await stageWindow.CheckDirectorySync();
                stageWindow.Close();
                return;
            }
            if (Array.IndexOf(args, "--perf-only") >= 0)
            { new MainWindow().BenchmarkIdleUi(args[Array.IndexOf(args, "--perf-only") + 1]); return; }
            if (Array.IndexOf(args, "--audio-scale-only") >= 0)
            {
                string oldCapture = DialogWindow.CaptureDirectory;
                DialogWindow.CaptureDirectory = System.IO.Path.Combine(
                    Environment.CurrentDirectory, "ui-audit");
                MainWindow window = new MainWindow();
                window.Show();
                try { await window.CheckAudioScales(); }
                finally
                {
                    window.Close();
                    DialogWindow.CaptureDirectory = oldCapture;
                }
                return;
            }
            if (Array.IndexOf(args, "--stage-avatar-only") >= 0)
            {
                MainWindow window = new MainWindow();
                window.Show();
                try { await window.CheckStageAvatarReset(); }
                finally { window.Close(); }
                return;
            }
            if (Array.IndexOf(args, "--message-input-only") >= 0)
            {
                MainWindow window = new MainWindow();
                window.Show();
                // Waits briefly after showing the window, before logging in with the URL given
                // after --api-url.
                await Task.Delay(100);
                await window.Api.Login(args[Array.IndexOf(args, "--api-url") + 1],
                                       "comparison", "local-test-only", false);
                try { await new Features(window).CheckMessageInputs(); }
                finally { window.Close(); }
                return;
            }
            if (Array.IndexOf(args, "--startup-only") >= 0)
            {
                MainWindow window = new MainWindow();
                await window.Api.Login(args[Array.IndexOf(args, "--api-url") + 1],
                                       "comparison", "local-test-only", false);
                await window.CheckStartupResume();
                return;
            }
            if (Array.IndexOf(args, "--interaction-only") >= 0)
            {
                MainWindow window = new MainWindow();
                window.Show();
                await window.CheckInteractions();
                window.Close();
                return;
            }
            if (Array.IndexOf(args, "--directory-only") >= 0)
            { await new MainWindow().CheckDirectorySync(); return; }
            if (Array.IndexOf(args, "--settings-only") >= 0 ||
                Array.IndexOf(args, "--settings-behavior-only") >= 0)
            {
                // Unlike the live-TX and audio-scale modes, this mode and the ones below reset
                // CaptureDirectory to null afterwards instead of restoring an earlier value.
                DialogWindow.CaptureDirectory = System.IO.Path.Combine(
                    Environment.CurrentDirectory, "ui-audit");
                try
                {
                    // The flag passed is true for --settings-only and false whenever
                    // --settings-behavior-only is present.
                    await new Features(new MainWindow())
                        .CheckSettingsWorkflows(
                            Array.IndexOf(args, "--settings-behavior-only") < 0);
                }
                finally { DialogWindow.CaptureDirectory = null; }
                return;
            }
            if (Array.IndexOf(args, "--own-only") >= 0)
            {
                int apiIndex = Array.IndexOf(args, "--api-url");
                MainWindow window = new MainWindow();
                await window.Api.Login(args[apiIndex + 1], "comparison", "local-test-only", false);
                var channels = await window.Api.Call("/v1/channels", "GET", null);
                // The second channel in the response becomes the active one, so the fixture must
                // return at least two channels.
                window.Active = (JObject)((JArray)channels["channels"])[1];
                DialogWindow.CaptureDirectory = System.IO.Path.Combine(
                    Environment.CurrentDirectory, "ui-audit");
                try { await new Features(window).CheckOwnAccountOperations(); }
                finally { DialogWindow.CaptureDirectory = null; }
                return;
            }
            if (Array.IndexOf(args, "--operations-only") >= 0)
            {
                int apiIndex = Array.IndexOf(args, "--api-url");
                MainWindow window = new MainWindow();
                await window.Api.Login(args[apiIndex + 1], "comparison", "local-test-only", false);
                var channels = await window.Api.Call("/v1/channels", "GET", null);
                window.Active = (JObject)((JArray)channels["channels"])[1];
                DialogWindow.CaptureDirectory = System.IO.Path.Combine(
                    Environment.CurrentDirectory, "ui-audit");
                try
                {
                    Features features = new Features(window);
                    features.CheckUserOperationReference();
                    await features.CheckUserOperationWorkflows();
                }
                finally { DialogWindow.CaptureDirectory = null; }
                return;
            }
            if (Array.IndexOf(args, "--operation-ui-only") >= 0)
            {
                DialogWindow.CaptureDirectory = System.IO.Path.Combine(
                    Environment.CurrentDirectory, "ui-audit");
                try
                {
                    MainWindow window = new MainWindow();
                    // Only a fixed local API base is set, with no login, because this mode runs
                    // just the operation reference check.
                    window.Api.SetBase("http://127.0.0.1:18890");
                    new Features(window).CheckUserOperationReference();
                }
                finally { DialogWindow.CaptureDirectory = null; }
                return;
            }
            if (Array.IndexOf(args, "--profiles-only") >= 0)
            {
                DialogWindow.CaptureDirectory = System.IO.Path.Combine(
                    Environment.CurrentDirectory, "ui-audit");
                try { new Features(new MainWindow()).CheckUserProfileReference(); }
                finally { DialogWindow.CaptureDirectory = null; }
                return;
            }
            if (Array.IndexOf(args, "--online-only") >= 0)
            {
                DialogWindow.CaptureDirectory = System.IO.Path.Combine(
                    Environment.CurrentDirectory, "ui-audit");
                try { new Features(new MainWindow()).CheckOnlineReference(); }
                finally { DialogWindow.CaptureDirectory = null; }
                return;
            }
            if (Array.IndexOf(args, "--audio-routing-only") >= 0)
            {
                int apiIndex = Array.IndexOf(args, "--api-url");
                await CheckAudioRouting(args[apiIndex + 1]);
                return;
            }
            // Default path: no mode flag matched, so the full suite below runs.
            CheckStageSpeakerReference();
            CheckTxBusyReference();
            // Creating and disposing an AudioSource loads the native library; nativeFfiLoaded is
            // recorded as true only because this line did not throw.
            using (new AudioSource(48000, 1, 100)) { }
            JObject result = new JObject {
                ["framework"] = "net48", ["nativeFfiLoaded"] = true
            };
            // Feeds 100 frames of 480 interleaved stereo samples (960 shorts each) through audio
            // processing. The left channel is a sine at amplitude 8000 and the right is a sine at
            // a different frequency with amplitude 6000, so a correct result keeps the two
            // channels distinct.
            using (NativeAudioProcessing apm =
                   new NativeAudioProcessing(true, true, false))
            {
                long difference = 0;
                long total = 0;
                for (int frame = 0; frame < 100; frame++)
                {
                    short[] interleaved = new short[960];
                    for (int sample = 0; sample < 480; sample++)
                    {
                        interleaved[sample * 2] =
                            (short)(Math.Sin(
                                        2764.601535159018 * (frame * 480 + sample) / 48000.0) *
                                    8000);
                        interleaved[sample * 2 + 1] =
                            (short)(Math.Sin(
                                        5529.203070318036 * (frame * 480 + sample) / 48000.0) *
                                    6000);
                    }
                    // Process works on the buffer in place, so the loop below measures the
                    // processed samples.
                    apm.Process(interleaved, 2);
                    // Only frames 51 to 99 are measured; the first 51 processed frames are left
                    // out of the totals.
                    if (frame > 50)
                        for (int i = 0; i < interleaved.Length; i += 2)
                        {
                            total += Math.Abs(interleaved[i]) +
                                     Math.Abs(interleaved[i + 1]);
                            difference +=
                                Math.Abs(interleaved[i] - interleaved[i + 1]);
                        }
                }
                // Passes only if the total magnitude exceeds 10000 and the left-right difference
                // is at least a tenth of it. For example, a total of 4,000,000 needs a difference
                // of at least 400,000; identical channels give a difference of 0 and fail.
                if (total < 10000 || difference < total / 10)
                    throw new Exception(
                        "APM lost independent stereo samples.");
                result["nativeAudioProcessingStereoPassed"] = true;
            }
            // The feature checks receive the same result object and can add their own entries to
            // it.
            await FeatureChecks.Run(result);
            MainWindow mainWindow = new MainWindow();
            int index = Array.IndexOf(args, "--api-url");
            // The fixture flags below are set only after TestApi returns; they record that TestApi
            // finished without throwing and are not checked one by one here.
            if (index >= 0)
            {
                await mainWindow.TestApi(args[index + 1]);
                result["apiFixturePassed"] = true;
                result["userOperations320SourceCasesPassed"] = true;
                result["userOperations45LocalWorkflowsPassed"] = true;
                result["mediaThirtyWorkflowsPassed"] = true;
                result["moderationSixWorkflowsPassed"] = true;
                result["recorderSixSourceReferenceStatesPassed"] = true;
                result["privateNativeRtcRejoinMembershipPassed"] = true;
                result["electronRosterEighteenStatesPassed"] = true;
                result["localVideoDecodeLayoutLoopPauseCleanupPassed"] = true;
                result["mediaHttpFailureCacheAndCooldownPassed"] = true;
                result["headerThirtyStatesPassed"] = true;
                result["managedPokePresenceAndFragmentPassed"] = true;
            }
            // The window is never shown, so its content is measured, arranged and updated by hand
            // before RenderTargetBitmap captures it; at 96 DPI the bitmap's pixel size equals the
            // layout size.
            FrameworkElement visual = (FrameworkElement)mainWindow.Content;
            visual.Measure(new Size(1180, 760));
            visual.Arrange(new Rect(0, 0, 1180, 760));
            visual.UpdateLayout();
            RenderTargetBitmap bitmap = new RenderTargetBitmap(
                1180, 760, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = System.IO.File.Create("wpf-preview.png"))
                encoder.Save(stream);
            // The header is adapted to 680 before the re-layout, so the second capture shows the
            // mid-width header state.
            mainWindow.AdaptHeader(680);
            visual.Measure(new Size(680, 540));
            visual.Arrange(new Rect(0, 0, 680, 540));
            visual.UpdateLayout();
            RenderTargetBitmap adaptiveBitmap = new RenderTargetBitmap(
                680, 540, 96, 96, PixelFormats.Pbgra32);
            adaptiveBitmap.Render(visual);
            PngBitmapEncoder adaptiveEncoder = new PngBitmapEncoder();
            adaptiveEncoder.Frames.Add(BitmapFrame.Create(adaptiveBitmap));
            // The ui-audit folder is created before the adaptive captures are written into it; the
            // first preview goes to the working directory.
            System.IO.Directory.CreateDirectory("ui-audit");
            using (var stream =
                System.IO.File.Create("ui-audit/Main-680x540.png"))
                adaptiveEncoder.Save(stream);
            // The header goes back to 1180 and then to 340, so the narrow state is reached from
            // the wide state; the 250 ms delay runs before the narrow capture.
            mainWindow.AdaptHeader(1180);
            mainWindow.AdaptHeader(340);
            visual.Measure(new Size(340, 540));
            visual.Arrange(new Rect(0, 0, 340, 540));
            visual.UpdateLayout();
            await Task.Delay(250);
            RenderTargetBitmap narrowBitmap = new RenderTargetBitmap(
                340, 540, 96, 96, PixelFormats.Pbgra32);
            narrowBitmap.Render(visual);
            PngBitmapEncoder narrowEncoder = new PngBitmapEncoder();
            narrowEncoder.Frames.Add(BitmapFrame.Create(narrowBitmap));
            using (var stream =
                System.IO.File.Create("ui-audit/Main-340x540.png"))
                narrowEncoder.Save(stream);
            // Puts the header back to full width after the narrow capture.
            mainWindow.AdaptHeader(1180);
            result["narrowHeaderRenderedPassed"] = true;
            result["wpfRendered"] = true;
            // The JSON is written now and again later, so the results gathered so far are kept if
            // a later step throws.
            System.IO.File.WriteAllText("self-test.json", result.ToString());
            // The receive format must report exactly the channel count it was asked for, 2 and 1.
            if (ReceiveFormat(2).Channels != 2 ||
                ReceiveFormat(1).Channels != 1)
                throw new Exception("RX playback format mismatch.");
            // darkControlsRendered is recorded only after ThemePreview returns without throwing.
            ThemePreview();
            result["darkControlsRendered"] = true;
            System.IO.File.WriteAllText("self-test.json", result.ToString());
            // The live LiveKit round trip runs only when --url is present; otherwise the self-test
            // ends here.
            int urlIndex = Array.IndexOf(args, "--url");
            if (urlIndex < 0) return;
            string url = args[urlIndex + 1];
            string token = Environment.GetEnvironmentVariable("CYVITEC_WPF_TEST_TOKEN");
            // With CYVITEC_WPF_STEREO_TEST set to 1 this instance does not publish, so the
            // receive check relies on audio from another publisher in the room.
            bool stereoReceiveOnly = Environment.GetEnvironmentVariable(
                "CYVITEC_WPF_STEREO_TEST") == "1";
            // testRoom publishes the test tone and peer subscribes and analyzes it; both rooms are
            // disposed when the using blocks end.
            using (Room testRoom = new Room())
            using (Room peer = new Room())
            {
                // RunContinuationsAsynchronously keeps TrySetResult in a reader from running the
                // waiting test code inline on that reader's thread.
                TaskCompletionSource<bool> received =
                    new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                // Concurrent collections are used because TrackSubscribed can fire more than once
                // and adds streams and reader tasks from the thread that raises it.
                ConcurrentBag<AudioStream> streams = new ConcurrentBag<AudioStream>();
                ConcurrentBag<Task> readers = new ConcurrentBag<Task>();
                CancellationTokenSource receiveCancellation =
                    new CancellationTokenSource();
                // Both counters are updated with Interlocked by concurrent readers and read only
                // after every reader has been awaited.
                int count = 0;
                int stereoFrames = 0;
                peer.TrackSubscribed += delegate(object s, TrackSubscribedEventArgs e)
                {
                    // Non-audio tracks are ignored; each audio track is read as a 2-channel stream
                    // by its own background reader.
                    if (e.Track.Kind != TrackKind.KindAudio) return;
                    AudioStream stream = ReceiveStream(e.Track, 2);
                    streams.Add(stream);
                    readers.Add(Task.Run(async delegate()
                {
                    try
                    {
                    await foreach (AudioFrameEvent ev in stream.WithCancellation(
                        receiveCancellation.Token))
                    {
                        short[] data = ev.Frame.Data.ToArray();
                        // A frame counts as audible only if at least one sample is larger than 100
                        // in magnitude; silent frames are skipped.
                        if (data.Any(sample => Math.Abs((int)sample) > 100))
                        {
                            Interlocked.Increment(ref count);
                            // Receiving peer analyzes the actual stereo payload,
                            // not just the channel count negotiated by LiveKit.
                            long difference = 0;
                            long total = 0;
                            // The i + 1 bound keeps an odd-length buffer from reading past its
                            // end.
                            for (int i = 0; i + 1 < data.Length; i += 2)
                            {
                                difference += Math.Abs(data[i] - data[i + 1]);
                                total += Math.Abs(data[i]) +
                                         Math.Abs(data[i + 1]);
                            }
                            // Same threshold as the processing check: total above 10000 and
                            // difference above a tenth of it. For example, a total of 200,000
                            // needs a difference above 20,000.
                            if (total > 10000 && difference > total / 10)
                            {
                                Interlocked.Increment(ref stereoFrames);
                                // TrySetResult lets many frames and readers report success; only
                                // the first call completes the task.
                                received.TrySetResult(true);
                            }
                        }
                    }
                    }
                    catch (OperationCanceledException) { }
                }));
                };
                try
                {
                    string peerToken = Environment.GetEnvironmentVariable(
                        "CYVITEC_WPF_TEST_PEER_TOKEN");
                    // The peer token comes from its own environment variable; AutoSubscribe lets
                    // TrackSubscribed fire without an explicit subscribe call.
                    await peer.ConnectAsync(url, peerToken, new RoomOptions {
                        AutoSubscribe = true });
                    await testRoom.ConnectAsync(url, token, new RoomOptions { AutoSubscribe = true });
                    // Only the publishing room's connection state is checked here.
                    if (testRoom.ConnectionState != ConnectionState.ConnConnected)
                        throw new Exception("Room did not connect.");
                    using (AudioSource testSource = new AudioSource(48000, 2, 100))
                    using (LocalAudioTrack testTrack = testSource.CreateTrack("integration-tone"))
                    {
                        // The track starts muted, is unmuted only after it is published, and is
                        // muted again at the end to check the push-to-talk mute state.
                        testTrack.Mute();
                        if (!stereoReceiveOnly)
                        {
                            // Publishes as a microphone source with DTX and RED turned off and a
                            // maximum bitrate of 72000.
                            await testRoom.LocalParticipant.PublishTrackAsync(testTrack,
                                new TrackPublishOptions {
                                    Source = TrackSource.SourceMicrophone, Dtx = false,
                                    Red = false,
                                    AudioEncoding = new AudioEncodingOptions {
                                        MaxBitrate = 72000 } });
                            testTrack.Unmute();
                            // Sends 100 frames of 960 samples per channel, each 20 ms at 48 kHz
                            // and paced by a 20 ms delay, which is about two seconds of tone; both
                            // channels use amplitude 8000 and different frequencies.
                            for (int frame = 0; frame < 100; frame++)
                            {
                                short[] data = new short[960 * 2];
                                for (int sample = 0; sample < 960; sample++)
                                {
                                    data[sample * 2] =
                                        (short)(Math.Sin(2764.601535159018 *
                                                 (frame * 960 + sample) / 48000.0) * 8000);
                                    data[sample * 2 + 1] =
                                        (short)(Math.Sin(5529.203070318036 *
                                                 (frame * 960 + sample) / 48000.0) * 8000);
                                }
                                await testSource.CaptureFrameAsync(new AudioFrame(
                                    data, 48000, 2, 960));
                                await Task.Delay(20);
                            }
                        }
                        // Waits up to 10 seconds after sending for the peer to report independent
                        // stereo; in receive-only mode the wait starts right after connecting.
                        if (await Task.WhenAny(received.Task,
                                               Task.Delay(10000)) != received.Task)
                            throw new Exception(
                                "Remote peer did not receive independent stereo audio.");
                        // Mute is applied again and its state is read back to confirm it took
                        // effect.
                        testTrack.Mute();
                        if (!testTrack.IsMuted)
                            throw new Exception("PTT mute failed.");
                        result["localTrackMuteState"] = true;
                    }
                }
                finally
                {
                    // Cancellation stops every reader loop before its stream is disposed and the
                    // readers are awaited, so no reader outlives the rooms, also when a check throws.
                    receiveCancellation.Cancel();
                    // Streams are disposed only after cancellation is requested, and the readers
                    // are awaited before the token source is disposed.
                    foreach (AudioStream stream in streams) stream.Dispose();
                    await Task.WhenAll(readers);
                    receiveCancellation.Dispose();
                }
                // The rooms are disconnected only after every reader has finished.
                await testRoom.DisconnectAsync();
                await peer.DisconnectAsync();
                result["livekitConnected"] = true;
                result["nativeAudioFramesReceived"] = count;
                result["independentStereoFramesReceived"] = stereoFrames;
                // This point is reached only if the peer reported stereo, which also incremented
                // stereoFrames, so the value is true whenever it is written.
                result["stereoRxPassed"] = stereoFrames > 0;
                result["disconnected"] = true;
                System.IO.File.WriteAllText("self-test.json", result.ToString());
            }
        }
        /// <summary>
        /// Builds a detached 420-wide panel on a near-black background with sample labels, combo
        /// boxes, menu items and a progress bar, lays it out by hand at 420x300, and saves it as
        /// dark-controls-preview.png.
        /// </summary>
        private static void ThemePreview()
        {
            StackPanel panel = new StackPanel {
                Background = new SolidColorBrush(Color.FromRgb(16, 16, 16)),
                Width = 420
            };
            panel.Children.Add(new TextBlock {
                Text = "PENGATURAN · TEMA GELAP", Margin = new Thickness(12) });
            ComboBox combo = new ComboBox();
            combo.ItemsSource = new[] { "Default Windows", "Perangkat speaker" };
            combo.SelectedIndex = 0;
            combo.Margin = new Thickness(12);
            panel.Children.Add(combo);
            panel.Children.Add(new ComboBoxItem { Content = "Perangkat mikrofon" });
            panel.Children.Add(new MenuItem { Header = "PENGATURAN" });
            panel.Children.Add(new MenuItem { Header = "STATUS SIBUK" });
            panel.Children.Add(new MenuItem { Header = "INFORMASI APLIKASI" });
            panel.Children.Add(new System.Windows.Controls.ProgressBar {
                Value = 40, Height = 8, Foreground = Brushes.Lime,
                Margin = new Thickness(12) });
            panel.Measure(new Size(420, 300));
            panel.Arrange(new Rect(0, 0, 420, 300));
            panel.UpdateLayout();
            RenderTargetBitmap bitmap = new RenderTargetBitmap(
                420, 300, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(panel);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = System.IO.File.Create("dark-controls-preview.png"))
                encoder.Save(stream);
        }
    }
}

/*
 * Loads, caches and plays short reaction clips embedded as application resources, one per action
 * number. Prepare decodes a clip on a background task and Load keeps the decoded PCM in a cache,
 * so PlayAsync usually finds it ready. Each PlayAsync call builds a fresh WaveOutEvent chain. Stop
 * increments a revision counter and tears down the current chain, which lets an in-flight
 * PlayAsync notice it was superseded. ExportAssets and CheckAssets walk every action that has
 * audio.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace Cyvitec.Wpf
{
    internal sealed class StageReactionSounds : IDisposable
    {
        internal const int PlaybackLatency = 180;
        internal const int PlaybackBuffers = 3;
        private sealed class Clip { internal byte[] Data; internal WaveFormat Format; }
        private readonly Dictionary<int, Task<Clip>> pending =
            new Dictionary<int, Task<Clip>>();
        private readonly Dictionary<int, Clip> clips = new Dictionary<int, Clip>();
        private int revision;
        private WaveOutEvent output;
        private RawSourceWaveStream reader;
        private MemoryStream data;
        private VolumeSampleProvider gain;

        /// <summary>
        /// Actions 1 through 46 have clips, except action 41.
        /// </summary>
        internal static bool HasAudio(int action)
        { return action >= 1 && action <= 46 && action != 41; }

        private Clip Load(int action)
        {
            Clip clip;
            // The lock covers only the dictionary. Two threads that miss the cache at the same
            // time both decode, and the later store replaces the earlier one.
            lock (clips) { if (clips.TryGetValue(action, out clip)) return clip; }
            // Actions 1–10 and 21–30 are stored as MP3 and all others as WAV. For example, 25
            // loads reaction_25.mp3 and 15 loads reaction_15.wav.
            string extension = (action <= 10 || (action >= 21 && action <= 30))
                ? "mp3" : "wav";
            using (Stream source = Application.GetResourceStream(new Uri(
                       "pack://application:,,,/Assets/Reactions/reaction_" + action + "." +
                       extension)).Stream)
            using (WaveStream pcm = extension == "mp3"
                       ? (WaveStream)new Mp3FileReader(source)
                       : new WaveFileReader(source))
            using (var memory = new MemoryStream())
            {
                WaveFormat format = CuePcm.Decode(pcm, memory, 4.0);
                clip = new Clip { Data = memory.ToArray(), Format = format };
                lock (clips) { clips[action] = clip; }
                return clip;
            }
        }

        internal Task Prepare(int action)
        {
            lock (pending)
            {
                Task<Clip> task;
                // A faulted task is replaced, so a load that failed is retried on the next request
                // rather than failing every time.
                if (!pending.TryGetValue(action, out task) || task.IsFaulted)
                {
                    task = System.Threading.Tasks.Task.Run(()
                        => Load(action));
                    pending[action] = task;
                }
                return task;
            }
        }

        internal async Task PlayAsync(int action, int device, float volume)
        {
            // Stop runs first and increments revision, so the stamp taken next identifies this
            // call. Any later Stop or PlayAsync during the await changes revision, and this call
            // then returns without playing.
            Stop();
            int stamp = revision;
            if (!HasAudio(action) || volume <= 0f) return;
            try
            {
                await Prepare(action);
                if (stamp != revision) return;
                // Prepare has already stored the clip, so this normally returns the cached copy.
                Clip clip = Load(action);
                data = new MemoryStream(clip.Data, false);
                reader = new RawSourceWaveStream(data, clip.Format);
                // Volume is clamped to the range 0 to 1 in the same way SetVolume clamps later
                // changes.
                gain = new VolumeSampleProvider(reader.ToSampleProvider())
                { Volume = Math.Max(0f, Math.Min(1f, volume)) };
                output = new WaveOutEvent
                {
                    DeviceNumber = device,
                    DesiredLatency = PlaybackLatency,
                    NumberOfBuffers = PlaybackBuffers
                };
                output.Init(gain.ToWaveProvider16());
                output.Play();
            }
            catch
            {
                // Only the current play is torn down; if a newer call has taken over, its playback
                // is left running.
                if (stamp == revision) Stop();
                throw;
            }
        }

        internal void ExportAssets(string directory)
        {
            Directory.CreateDirectory(directory);
            for (int action = 1; action <= 46; action++)
            {
                if (!HasAudio(action)) continue;
                Clip clip = Load(action);
                // Every clip must already be 48 kHz stereo 16-bit PCM. The first mismatch throws,
                // and files written before it remain on disk.
                if (clip.Format.SampleRate != 48000 ||
                    clip.Format.Channels != 2 || clip.Format.BitsPerSample != 16 ||
                    clip.Format.Encoding != WaveFormatEncoding.Pcm)
                    throw new Exception("Reaction format mismatch");
                using (var wav = new WaveFileWriter(Path.Combine(directory, "reaction_" +
                           action + ".wav"), clip.Format))
                    wav.Write(clip.Data, 0, clip.Data.Length);
            }
        }

        internal void CheckAssets()
        {
            for (int action = 1; action <= 46; action++)
            {
                if (!HasAudio(action)) continue;
                Clip clip = Load(action);
                if (clip.Data.Length == 0 || clip.Format.SampleRate <= 0)
                    throw new InvalidOperationException("Invalid reaction audio: " + action);
            }
        }

        internal void SetVolume(float volume)
        {
            if (gain != null) gain.Volume = Math.Max(0f, Math.Min(1f, volume));
        }

        internal void Stop()
        {
            ++revision;
            WaveOutEvent player = output; RawSourceWaveStream stream = reader;
            MemoryStream memory = data;
            // Fields are cleared before disposal, so SetVolume and later Stop calls see no player.
            output = null; gain = null; reader = null; data = null;
            if (player != null) { Release(player.Stop); Release(player.Dispose); }
            if (stream != null) { Release(stream.Dispose); }
            if (memory != null) { Release(memory.Dispose); }
        }
        /// <summary>
        /// Runs one cleanup step and, if it fails, logs only the exception type name, so one
        /// failing step does not skip the rest.
        /// </summary>
        internal static void Release(Action action)
        {
            try { action(); }
            catch (Exception exception)
            { AudioDiagnostics.Write("visual-reaction-audio-release-error",
                new JObject { ["errorType"] = exception.GetType().Name }); }
        }

        public void Dispose()
        {
            Stop(); lock (clips) clips.Clear();
            lock (pending) pending.Clear();
        }
    }
}

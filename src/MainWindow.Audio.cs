using System;
using System.Threading.Tasks;

namespace Cyvitec.Wpf
{
    public partial class MainWindow
    {
        /// <summary>
        /// Gain of an effect sound: the RX master level times the effect's own percent, and 0 while
        /// RX is muted. For example 0.5 × 40 % gives 0.2.
        /// </summary>
        internal static float EffectPlaybackGain(float output, double percent, bool muted) =>
            muted ? 0f : (float)Math.Max(0, Math.Min(1, output * Math.Max(0, Math.Min(100, percent)) / 100));

        /// <summary>
        /// The open settings dialog's snapshot decides whether reaction sounds play; otherwise the
        /// saved setting does, like the cue switches in PlayCue.
        /// </summary>
        internal bool ReactionSoundEnabled =>
            (bool?)AudioSettingsSnapshot?["StageReactionSound"] ?? Settings.StageReactionSound;

        internal float CuePlaybackVolume =>
            EffectPlaybackGain(Voice.OutputVolume, Settings.CueVolume, Voice.OutputMuted);

        internal float ReactionPlaybackVolume =>
            EffectPlaybackGain(Voice.OutputVolume, Settings.ReactionVolume ?? 100, Voice.OutputMuted);

        /// <summary>
        /// Applies the current RX level and effect percents to the cue and reaction sounds that
        /// are playing now.
        /// </summary>
        void SyncEffectPlaybackVolumes()
        {
            cues.SetVolume(CuePlaybackVolume);
            reactionSounds.SetVolume(ReactionPlaybackVolume);
        }

        /// <summary>
        /// The stage waits for the returned task before it animates, so a reaction and its sound
        /// start together.
        /// </summary>
        Task StartStageSound(StageReactionEvent value) => PlayReactionSound(value);

        void StopStageSound() => reactionSounds.Stop();

        /// <summary>
        /// Applies the saved devices, noise suppression and AGC to the running call, resolved and
        /// prepared as Join does.
        /// </summary>
        internal Task ConfigureSettingsAudio() =>
            Voice.ConfigureAudio(ResolveInputDevice(), ResolveOutputDevice(), Settings.Noise, Settings.Agc,
                (bool?)Voice.Grant?["monitor"] != true && !Features.BroadcastRoom(Active));
    }
}

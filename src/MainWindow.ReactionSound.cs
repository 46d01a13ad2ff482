/*
 * Plays the sound for a stage reaction on the chosen output device. Likes are skipped, as are all
 * reactions while reaction sounds are off, the window is closing, or it is minimized. Playback
 * errors go to the status line.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyvitec.Windows.Controls;
using SkiaSharp;
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using WpfUserControl = System.Windows.Controls.UserControl;
using NAudio.Wave;
using Point = System.Windows.Point;

namespace Cyvitec.Wpf
{
    public partial class MainWindow
    {
        async Task PlayReactionSound(StageReactionEvent value)
        {
            if (value.Like || !ReactionSoundEnabled || closing || WindowState == WindowState.Minimized) return;
            var settings = AudioSettingsSnapshot;
            float volume = ReactionPlaybackVolume;
            // If there is no settings snapshot or it has no OutputDevice, the voice engine's
            // current output device is used.
            int device = (int?)settings?["OutputDevice"] ?? Voice.OutputDevice;
            try {
                await reactionSounds.PlayAsync(value.Action, device, volume);
            }
            catch (Exception ex) { Status("Suara reaksi: " + ex.Message); }
        }
    }
}

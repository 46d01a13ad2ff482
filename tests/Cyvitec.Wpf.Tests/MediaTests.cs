/*
 * Checks the avatar image rules and the channel recorder's mixing. Image checks use fixture files
 * copied beside the test assembly. The recorder test points the static TestFolder at a unique temp
 * folder and deletes it afterwards, so runs do not see each other's recordings.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Cyvitec.Wpf;
using NAudio.Wave;
using Xunit;

namespace Cyvitec.Wpf.Tests;

public class ImageRuleTests
{
    static byte[] Fixture(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "fixtures", name));

    [Fact]
    public void AvatarGifAcceptsShortAnimationsOnly()
    {
        AvatarGif.Validate(Fixture("finite.gif"));
        // A long animation and a WebP file are both refused.
        Assert.Throws<InvalidOperationException>(() => AvatarGif.Validate(Fixture("long.gif")));
        Assert.Throws<InvalidOperationException>(() => AvatarGif.Validate(Fixture("finite.webp")));
        // One byte over 1 MiB, starting with a GIF that passes, is still refused, so size is
        // judged apart from content.
        var padded = new byte[1024 * 1024 + 1];
        Fixture("finite.gif").CopyTo(padded, 0);
        Assert.Throws<InvalidOperationException>(() => AvatarGif.Validate(padded));
    }

    [Fact]
    public void WebpIsReencodedAsPngAndOtherImagesPassThrough()
    {
        var png = WebpImage.Decode(Fixture("finite.webp"));
        // WebP comes back re-encoded, starting with the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        var gif = Fixture("finite.gif");
        // Non-WebP input is returned as the same array, not a copy.
        Assert.Same(gif, WebpImage.Decode(gif));
        // The first 20 bytes of a WebP cannot be decoded.
        var broken = Fixture("finite.webp")[..20];
        Assert.Throws<InvalidOperationException>(() => WebpImage.Decode(broken));
    }
}

public class ChannelAudioRecorderTests
{
    [Fact]
    public async Task MixesSpeakersIntoOneStereoWavWithMonoOnBothSides()
    {
        ChannelAudioRecorder.TestFolder = Path.Combine(Path.GetTempPath(), "cyvitec-rec-" + Guid.NewGuid().ToString("N"));
        var recorder = new ChannelAudioRecorder();
        try
        {
            // Stopping before Start yields no file.
            Assert.Null(await recorder.Stop());
            recorder.Start(false);
            // 960 frames each: mono at 1000, and stereo with 32000 on the left and -500 on the
            // right.
            var mono = new byte[960 * 2]; var stereo = new byte[960 * 4];
            for (int i = 0; i < 960; i++)
            {
                BitConverter.GetBytes((short)1000).CopyTo(mono, i * 2);
                BitConverter.GetBytes((short)32000).CopyTo(stereo, i * 4);
                BitConverter.GetBytes((short)-500).CopyTo(stereo, i * 4 + 2);
            }
            recorder.Add("mono", mono, 1);
            recorder.Add("stereo", stereo, 2);
            // Waits before stopping so the added blocks reach the file.
            await Task.Delay(300);
            var path = await recorder.Stop();
            Assert.EndsWith(".wav", path);
            using var reader = new WaveFileReader(path);
            Assert.Equal(new WaveFormat(48000, 16, 2), reader.WaveFormat);
            var data = new byte[reader.Length];
            reader.ReadExactly(data, 0, data.Length);
            bool mixed = false;
            // Mono lands on both sides. 32000 + 1000 saturates at 32767 on the left, and -500 +
            // 1000 gives 500 on the right.
            for (int i = 0; i + 3 < data.Length; i += 4)
                mixed |= BitConverter.ToInt16(data, i) == short.MaxValue && BitConverter.ToInt16(data, i + 2) == 500;
            Assert.True(mixed);
        }
        finally
        {
            recorder.Dispose();
            Directory.Delete(ChannelAudioRecorder.TestFolder, true);
        }
    }
}

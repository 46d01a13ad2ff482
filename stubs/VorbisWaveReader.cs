// Stand-in for NAudio.Vorbis' VorbisWaveReader (the package is not served here): an IEEE float
// WaveStream over an Ogg Vorbis stream, decoded by NVorbis.
using System;
using System.IO;
using NAudio.Wave;

namespace NAudio.Vorbis
{
    public sealed class VorbisWaveReader : WaveStream, ISampleProvider
    {
        private readonly NVorbis.VorbisReader reader;
        private readonly WaveFormat format;

        public VorbisWaveReader(Stream source)
        {
            reader = new NVorbis.VorbisReader(source, false);
            format = WaveFormat.CreateIeeeFloatWaveFormat(reader.SampleRate, reader.Channels);
        }

        public override WaveFormat WaveFormat { get { return format; } }
        public override long Length { get { return reader.TotalSamples * format.BlockAlign; } }
        public override long Position
        {
            get { return reader.SamplePosition * format.BlockAlign; }
            set { reader.SamplePosition = value / format.BlockAlign; }
        }

        public int Read(float[] buffer, int offset, int count) { return reader.ReadSamples(buffer, offset, count); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var samples = new float[count / 4];
            int read = Read(samples, 0, samples.Length);
            Buffer.BlockCopy(samples, 0, buffer, offset, read * 4);
            return read * 4;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) reader.Dispose();
            base.Dispose(disposing);
        }
    }
}

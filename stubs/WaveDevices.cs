// Stand-in for NAudio.WinForms' WaveIn/WaveOut device lists (no registry here serves NAudio.WinForms):
// DeviceCount and GetCapabilities, handed on to NAudio.WinMM.
using System;
using System.Runtime.InteropServices;

namespace NAudio.Wave
{
    public static class WaveIn
    {
        public static int DeviceCount { get { return WaveInEvent.DeviceCount; } }
        public static WaveInCapabilities GetCapabilities(int devNumber) { return WaveInEvent.GetCapabilities(devNumber); }
    }

    public static class WaveOut
    {
        public static int DeviceCount { get { return WaveInterop.waveOutGetNumDevs(); } }
        public static WaveOutCapabilities GetCapabilities(int devNumber)
        {
            var caps = new WaveOutCapabilities();
            MmException.Try(WaveInterop.waveOutGetDevCaps((IntPtr)devNumber, out caps, Marshal.SizeOf(caps)), "waveOutGetDevCaps");
            return caps;
        }
    }
}

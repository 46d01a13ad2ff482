using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Cyvitec.Wpf;

/// <summary>Brushes shared by the directory and roster rows.</summary>
static class ElectronTheme
{
    /// <summary>The gold gradient of a pro-tier channel code pill.</summary>
    internal static readonly Brush ProPill = Gradient(90, "#7A4A00", "#B8860B", "#6B3F00");

    /// <summary>
    /// A CSS-style linear gradient: the angle is in degrees clockwise from "to top" (90 runs left
    /// to right) and the colours are spread evenly. Brushes are frozen.
    /// </summary>
    internal static Brush Gradient(double angle, params string[] colors)
    {
        double radians = angle * Math.PI / 180, x = Math.Sin(radians) / 2, y = Math.Cos(radians) / 2;
        var stops = new GradientStopCollection(colors.Select((value, index) =>
            new GradientStop((Color)ColorConverter.ConvertFromString(value), colors.Length == 1 ? 0 : index / (double)(colors.Length - 1))));
        var brush = new LinearGradientBrush(stops, new Point(.5 - x, .5 + y), new Point(.5 + x, .5 - y));
        brush.Freeze();
        return brush;
    }

    static readonly Brush Record = Gradient(90, "#2B2140", "#1C1729"), DedicatedVideo = Gradient(90, "#2A2340", "#1B1829"),
        Broadcast = Gradient(90, "#3A2A14", "#21190F"), Event = Gradient(90, "#3A1C1C", "#231313"),
        DedicatedAudio = Gradient(90, "#163634", "#10221F"), SharedPtt = Gradient(90, "#17333A", "#101F24");

    /// <summary>
    /// The row background for a channel's placement: recording rooms and dedicated video in
    /// purple, broadcast in amber, event in red, dedicated audio and shared PTT in teal. The six
    /// frozen brushes are built once and shared by every row.
    /// </summary>
    internal static Brush Channel(string placement) => placement switch
    {
        "record" => Record,
        "dedicated_video" => DedicatedVideo,
        "broadcast" => Broadcast,
        "event" => Event,
        "dedicated_audio" => DedicatedAudio,
        _ => SharedPtt,
    };
}

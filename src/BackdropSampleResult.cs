using System.Collections.Concurrent;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
namespace SnowLyricsApp
{
    /// <summary>
    /// As a value type, each copy is independent; changing one leaves others unchanged.
    /// Public so that the tests (which cannot be friend assemblies under Mono) can build samples.
    /// </summary>
    public struct BackdropSampleResult
    {
        public bool Valid;
        public string Tone;
        public double Luma;
        public string DomRgb;
        public string ShadowRgb;
        public string Source;
    }
}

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
    /// </summary>
    internal struct BackdropSampleResult
    {
        public bool Valid;
        public string Tone;
        public double Luma;
        public string DomRgb;
        public string ShadowRgb;
        public string Source;
    }
}

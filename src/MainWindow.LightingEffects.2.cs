using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NortaTia.Core;

namespace NortaTia
{
    public partial class MainWindow
    {
        /// <summary>
        /// What the software effect animations read from the Lighting page while they run. The
        /// page's state object bh is the one that provides it.
        /// </summary>
        private interface LightingPageState
        {
            MainWindow owner { get; }
            RgbControllerInfo? activeRgbController { get; }
            Slider speed { get; }
        }

        /// <summary>
        /// The half of bh that ties it to its window: its controls and flags are the window's own
        /// lighting fields, and its jobs are the window's lighting methods.
        /// </summary>
        private sealed partial class bh : LightingPageState
        {
            internal readonly MainWindow aba;

            internal bh(MainWindow window) { aba = window; }

            public MainWindow owner => aba;
            public RgbControllerInfo? activeRgbController => aba.activeRgbController;
            public Slider speed => aba.speed;

            internal TextBox hex => aba.hex;
            internal TextBox hex2 => aba.hex2;
            internal int activeColor => aba.activeColor;
            private ComboBox effects => aba.effects;
            private Slider brightness => aba.brightness;
            private double previewPhase { get => aba.previewPhase; set => aba.previewPhase = value; }
            private List<System.Windows.Controls.Border> previewLeds => aba.previewLeds;
            private TextBox ttPixels => aba.ttPixels;
            private DispatcherTimer previewTimer => aba.previewTimer;
            private DispatcherTimer liveTimer => aba.liveTimer;
            private TextBlock effectStatus => aba.effectStatus;
            private bool effectActive { get => aba.effectActive; set => aba.effectActive = value; }
            private bool staticActive { get => aba.staticActive; set => aba.staticActive = value; }
            private bool rgbOff { get => aba.rgbOff; set => aba.rgbOff = value; }
            private Action oldRefreshVendorEffects => aba.RefreshVendorEffects;

            // Lighting() hands over its own write and save delegates once it has built them.
            internal Action runEffect = () => { };
            internal Action queueColorUpdate = () => { };
            // Guards this object's live writes only; Lighting() keeps its own flag for its timer.
            private bool liveWriteBusy;

            private static Color hv(double hue, double value) => RainbowColor(hue, value);
            private static Color hw(Color a, Color b, double fraction) => BlendColors(a, b, fraction);
            private bool acd() => aba.IsCorsair;
            private string? acc() => aba.SelectedEffect();
            private IEnumerable<(string Name, byte Mode, bool Rainbow)> ace() => aba.RgbModes();
            private void aco() => aba.ConfigureThermaltakeLedLayout();
            private IReadOnlyList<(byte R, byte G, byte B)> acm() => aba.CollectFailSafePixelColors();
            private IEnumerable<string> abc() => aba.SelectedChannels();
            private void abs(string zone, byte mode, Color color, Color color2, byte brightness, byte speedLevel, bool rainbow) =>
                aba.ApplySelectedRgbEffect(zone, mode, color, color2, brightness, speedLevel, rainbow);
            private void abr(string zone, Color color, byte brightness) => aba.ApplySelectedRgbColor(zone, color, brightness);
            private void acg() => aba.PersistLightingSettings();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using NortaTia.Core;

namespace NortaTia
{
    public partial class MainWindow
    {
        /// <summary>
        /// What the software effect animations read from the Lighting page while they run. The
        /// page's state object LightingPage is the one that provides it.
        /// </summary>
        private interface LightingPageState
        {
            MainWindow owner { get; }
            RgbControllerInfo? activeRgbController { get; }
            Slider speed { get; }
        }

        /// <summary>
        /// The half of LightingPage that ties it to its window: its controls and flags are the
        /// window's own lighting fields, and its jobs are the window's lighting methods.
        /// </summary>
        private sealed partial class LightingPage : LightingPageState
        {
            internal LightingPage(MainWindow window) { owner = window; }

            public MainWindow owner { get; }
            public RgbControllerInfo? activeRgbController => owner.activeRgbController;
            public Slider speed => owner.speed;

            internal TextBox hex => owner.hex;
            internal TextBox hex2 => owner.hex2;
            internal int activeColor => owner.activeColor;
            private ComboBox effects => owner.effects;
            private Slider brightness => owner.brightness;
            private double previewPhase { get => owner.previewPhase; set => owner.previewPhase = value; }
            private List<Border> previewLeds => owner.previewLeds;
            private TextBox ttPixels => owner.ttPixels;
            private DispatcherTimer previewTimer => owner.previewTimer;
            private DispatcherTimer liveTimer => owner.liveTimer;
            private TextBlock effectStatus => owner.effectStatus;
            private bool effectActive { get => owner.effectActive; set => owner.effectActive = value; }
            private bool staticActive { get => owner.staticActive; set => owner.staticActive = value; }
            private bool rgbOff { get => owner.rgbOff; set => owner.rgbOff = value; }

            // Lighting() hands over its own write and save delegates once it has built them.
            internal Action runEffect = () => { };
            internal Action queueColorUpdate = () => { };
            // Guards this object's live writes only; Lighting() keeps its own flag for its timer.
            private bool liveWriteBusy;
        }
    }
}

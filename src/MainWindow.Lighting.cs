using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using NortaTia.Core;

namespace NortaTia;

public partial class MainWindow
{
    // The Lighting page's controls and state. Lighting() builds them again each time the page
    // opens; the window's lighting methods and the page's state object LightingPage act on them.
    private TextBlock controllerHeading = null!;
    private TextBlock status = null!;
    private ComboBox controllerChoice = null!;
    private ComboBox zone = null!;
    private RgbControllerInfo? activeRgbController;
    private RgbControllerInfo[] availableControllers = [];
    private TextBox hex = null!;
    private TextBox hex2 = null!;
    private Border preview = null!;
    private Border preview2 = null!;
    private int activeColor = 1;
    private Color paletteColor;
    private Border tileOne = null!;
    private Border tileTwo = null!;
    private Color tileAccent;
    private Color primaryColor = Colors.Red;
    private Color secondaryColor = Color.FromRgb(255, 101, 0);
    private ComboBox effects = null!;
    private (string Name, byte Mode, bool Rainbow)[] nativeModes = [];
    private (string Name, byte Mode, bool Rainbow)[] asusModes = [];
    private (string Name, byte Mode, bool Rainbow)[] gigabyteModes = [];
    private (string Name, byte Mode, bool Rainbow)[] asrockModes = [];
    private (string Name, byte Mode, bool Rainbow)[] corsairModes = [];
    private (string Name, byte Mode, bool Rainbow)[] corsairCoreModes = [];
    private (string Name, byte Mode, bool Rainbow)[] nzxtModes = [];
    private (string Name, byte Mode, bool Rainbow)[] lianLiModes = [];
    private (string Name, byte Mode, bool Rainbow)[] thermaltakeModes = [];
    private (string Name, byte Mode, bool Rainbow)[] thermaltakeTrioModes = [];
    private (string Name, byte Mode, bool Rainbow)[] razerModes = [];
    private ComboBox ttProfile = null!;
    private ComboBox ttLedCount = null!;
    private TextBlock ttPixelLabel = null!;
    private TextBox ttPixels = null!;
    private Border previewHost = null!;
    private UniformGrid ledPreview = null!;
    private List<Border> previewLeds = [];
    private double previewPhase;
    private DispatcherTimer previewTimer = null!;
    private TextBlock effectStatus = null!;
    private DispatcherTimer liveTimer = null!;
    private int liveSpeedRunning;
    private Slider brightness = null!;
    private Slider speed = null!;
    private bool effectActive;
    private bool staticActive;
    private bool restoringLightingSettings;
    private DateTime coolerCooldownUntil;
    /// <summary>
    /// A Kraken in programming mode drives its LEDs through the pump's controller, so a write to it
    /// holds that controller for this long before the next one is let through.
    /// </summary>
    private static readonly TimeSpan CoolerCooldown = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The page's state object, made again with each build of the page.
    /// </summary>
    private LightingPage lightingPage = null!;

    private void ApplyHexValue() => Hex_TextChanged(hex, null!);
    private void ApplyHex2Value() => Hex2_TextChanged(hex2, null!);
    private bool ThermaltakeActive() => activeRgbController?.Manufacturer == "Thermaltake";

    /// <summary>
    /// Redraws the effect preview and queues the live write that an applied colour or effect gets
    /// after each edit. The static write of the Apply color button comes through here as well.
    /// </summary>
    private void ApplyLivePreview()
    {
        lightingPage.RenderPreview();
        lightingPage.QueueLiveUpdate();
    }

    /// <summary>
    /// The one device write of the page. Off is ApplyRgb's black static path, an applied effect is
    /// applied again whole (hardware mode, software timer or Thermaltake LED colours), and
    /// otherwise, while a static colour is applied and RGB is not off, the first colour goes to
    /// each chosen channel.
    /// </summary>
    private void WriteActiveRgb(RgbControllerDevice device, bool off)
    {
        if (off) { ApplyRgb(true); return; }
        if (effectActive) { lightingPage.ApplyEffect(); return; }
        if (!staticActive || rgbOff) return;
        StopRgbEffect();
        var color = (Color)ColorConverter.ConvertFromString(hex.Text.Trim());
        foreach (var channel in SelectedChannels())
            ApplySelectedRgbColor(channel, color, (byte)Math.Clamp(Math.Round(brightness.Value), 0, 100));
    }

    /// <summary>
    /// Makes the slot of hexBox and tile the active one, accented with color, with its hex box
    /// focused for typing.
    /// </summary>
    private void SetRgb(TextBox hexBox, Border tile, Color color)
    {
        tileAccent = color;
        activeColor = tile == tileTwo ? 2 : 1;
        UpdateTileSelection();
        hexBox.Focus();
    }

    /// <summary>
    /// The Thermaltake port options show only for a Thermaltake controller, and its LED colour box
    /// only for the per-LED effects.
    /// </summary>
    private void RefreshControllerMode()
    {
        ttProfile.Visibility = ThermaltakeActive() ? Visibility.Visible : Visibility.Collapsed;
        ttLedCount.Visibility = ttProfile.Visibility;
        RefreshPixelState();
    }

    /// <summary>
    /// The LED counts offered for a Thermaltake port: 30 or 60 for the Riing Trio fans, whose
    /// driver takes no other count, and 9, 12 or 18 otherwise. The list is only refilled when the
    /// picked controller changes between the two, so a chosen count stays otherwise.
    /// </summary>
    private void RefreshTtLedCounts()
    {
        var counts = activeRgbController?.Name == "Riing Trio USB" ? new[] { "30", "60" } : new[] { "9", "12", "18" };
        if (ttLedCount.Items.Contains(counts[0])) return;
        ttLedCount.Items.Clear();
        ttLedCount.Items.Add("Wybierz liczbę diod");
        foreach (var item in counts) ttLedCount.Items.Add(item);
        ttLedCount.SelectedIndex = 0;
    }

    /// <summary>
    /// Static and Off have no speed, so the slider is only live for the moving effects.
    /// </summary>
    private void SyncEffectSpeedMode() => speed.IsEnabled = SelectedEffect() is not ("Statyczny" or "Wyłączony");

    /// <summary>
    /// Keeps the zone on a listed channel, so SelectedChannels always has one to write to.
    /// </summary>
    private void KeepZoneSelected()
    {
        if (zone.SelectedIndex < 0 && zone.Items.Count > 0) zone.SelectedIndex = 0;
    }

    /// <summary>
    /// Starts the effect at effectIndex of the list through the page's effect apply. True when it
    /// took.
    /// </summary>
    private bool TryStartPresetEffect(int effectIndex)
    {
        effects.SelectedIndex = effectIndex;
        lightingPage.ApplyEffect();
        return effectActive;
    }

    /// <summary>
    /// The Thermaltake per-LED colour error, or "" when the colours are good or the per-LED mode is
    /// not selected.
    /// </summary>
    private string ThermaltakePixelError()
    {
        if (!PixelMode()) return "";
        try { CollectFailSafePixelColors(); return ""; }
        catch (InvalidOperationException error) { return error.Message; }
    }

    private static string StripColorTokens(string text) => Regex.Replace(text, "#[0-9a-fA-F]{6}", "").Trim();

    /// <summary>
    /// Each applied colour or effect becomes an RGB profile of this session, offered on the
    /// profiles page.
    /// </summary>
    private void StoreOperation(string description)
    {
        if (!rgbProfiles.Contains(description)) rgbProfiles.Add(description);
    }

    /// <summary>
    /// The page's log: the last message shows in the status line and every one goes to the
    /// diagnostic log.
    /// </summary>
    private void AppendLog(string message)
    {
        status.Text = message;
        status.Visibility = Visibility.Visible;
        Log.Info(message);
    }

    private bool CallbackDialog(string message, UiMode mode) => ConfirmThemed(mode == UiMode.Caution ? "⚠ " + message : message);

    /// <summary>
    /// While a Kraken write still holds the pump's controller, further writes to it are held back.
    /// </summary>
    private bool NzxtLeaseBlocked() => activeRgbController?.Type == RgbControllerType.NzxtKrakenProgramming && DateTime.UtcNow < coolerCooldownUntil;

    /// <summary>
    /// False while a cooldown still runs; otherwise starts one and lets the write through.
    /// </summary>
    private bool TryStartCoolerCooldown()
    {
        if (DateTime.UtcNow < coolerCooldownUntil) return false;
        // The cooldown begins once this click's handlers are done, as Apply effect runs the lease
        // and cooldown checks twice before its one write.
        Dispatcher.BeginInvoke(() => coolerCooldownUntil = DateTime.UtcNow + CoolerCooldown);
        return true;
    }
}

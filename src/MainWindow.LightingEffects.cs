/*
 * Draws a live software preview of the selected RGB effect on a row of LED tiles and sends the
 * chosen effect or colour to the active controller. RenderPreview turns the effect index, the
 * controller's manufacturer, the shared previewPhase and the brightness slider into one colour per
 * tile, and a preview timer advances previewPhase and redraws. ApplyEffect checks both hex colours
 * and stops any running effect. It then takes one of three paths: direct per-LED writes for
 * Thermaltake, a timer-driven software animation for Commander Core or ASUS modes 240–244, or one
 * hardware call per zone. Control changes restart liveTimer, and OnLiveTimerTick then resends the
 * current settings, guarded by the effectActive, staticActive, rgbOff and liveWriteBusy flags.
 * Other handlers save settings on each change, and SwatchClickHandler copies a clicked swatch
 * colour into one of the two hex boxes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NortaTia.Core;

namespace NortaTia
{
    public partial class MainWindow
    {
        private sealed partial class LightingPage
        {
            internal void RenderPreview()
            {
                // The primary colour falls back to red whenever the converter rejects the text, so
                // a half-typed hex code never breaks the preview; the secondary falls back to
                // orange the same way.
                Color primary;
                try
                {
                    primary = (Color)ColorConverter.ConvertFromString(hex.Text);
                }
                catch
                {
                    primary = Colors.Red;
                }
                Color secondary;
                try
                {
                    secondary = (Color)ColorConverter.ConvertFromString(hex2.Text);
                }
                catch
                {
                    secondary = Colors.Orange;
                }
                // The Riing Trio list is Off, Static, Per-LED, so its index 2 is the Thermaltake
                // per-LED case 8.
                int effect = activeRgbController?.Name == "Riing Trio USB" && effects.SelectedIndex == 2 ? 8 : effects.SelectedIndex;
                // Only one manufacturer branch below runs per LED. Razer shares the ASUS branch.
                // Any other manufacturer, or no active controller at all, reaches the final
                // generic branch.
                bool isThermaltake = activeRgbController?.Manufacturer == "Thermaltake";
                bool isLianLi = activeRgbController?.Manufacturer == "Lian Li";
                bool isNzxt = activeRgbController?.Manufacturer == "NZXT";
                bool isAsus = activeRgbController?.Manufacturer == "ASUS";
                bool isGigabyte = activeRgbController?.Manufacturer == "Gigabyte";
                bool isAsrock = activeRgbController?.Manufacturer == "ASRock";
                bool isCorsair = activeRgbController?.Manufacturer == "Corsair";
                // The 0–100 slider becomes a 0–1 multiplier, for example 75 gives 0.75. The clamp
                // keeps out-of-range slider values from over- or under-driving the tiles.
                double level = Math.Clamp(brightness.Value / 100d, 0d, 1d);
                // The phase is read once, so every tile in one redraw uses the same animation
                // time.
                double phase = previewPhase;
                for (int led = 0; led < previewLeds.Count; led++)
                {
                    // Patterns repeat every 24 tiles. For example, tile 30 gets pos (30 % 24) / 24
                    // = 0.25, the same as tile 6.
                    double pos = led % 24 / 24d;
                    // This oscillates between 0 and 1 once per whole unit of phase. Phase 0.25
                    // gives 1, and phase 0.75 gives 0.
                    double pulse = 0.5 + 0.5 * Math.Sin(phase * 2d * Math.PI);
                    // These defaults mean full-strength primary colour. Any effect index a branch
                    // does not list, such as a static mode, draws as solid primary.
                    double intensity = 1d;
                    Color shade = primary;
                    if (isThermaltake)
                    {
                        switch (effect)
                        {
                            case 8:
                                // The pixel text is split on commas, semicolons and whitespace,
                                // and entry i colours tile i. Given "#FF0000,#00FF00", tile 0 is
                                // red, tile 1 is green and the rest are dark. An entry without the
                                // leading # or with other than six hex digits also leaves its tile
                                // dark.
                                string[] pixels = ttPixels.Text.Split(new char[] { ',', ';', '\n', '\r', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                                if (led < pixels.Length && Regex.IsMatch(pixels[led], "^#[0-9a-fA-F]{6}$"))
                                    shade = (Color)ColorConverter.ConvertFromString(pixels[led]);
                                else
                                    intensity = 0d;
                                break;
                            case 0:
                                intensity = 0d;
                                break;
                            case 2:
                                // The first argument spans 0 to 345 across each 24-tile group.
                                // Subtracting the phase term scrolls the pattern along the strip
                                // as phase grows.
                                shade = RainbowColor(pos * 360d - phase * 85d, 1d);
                                break;
                            case 3:
                                shade = RainbowColor(phase * 75d, 1d);
                                break;
                            case 4:
                                // A single spot whose centre swings between 0 and 1 as a sine of
                                // phase. Brightness falls to zero at a distance of 0.25 and is
                                // squared. With the centre at 0.5, pos 0.5 gives 1 and pos 0.625
                                // gives (1 − 0.5)² = 0.25.
                                intensity = Math.Pow(Math.Max(0d, 1d - Math.Abs(pos - (0.5 + 0.5 * Math.Sin(phase * 2d))) * 4d), 2d);
                                break;
                            case 5:
                                // A hard on/off blink. Without a π factor the sine repeats every
                                // 2π/12 ≈ 0.52 phase units.
                                intensity = Math.Sin(phase * 12d) > 0d ? 1d : 0d;
                                break;
                            case 6:
                                // Breathing that never goes fully dark. The floor is 0.08 when
                                // pulse is 0, and the level reaches 1 when pulse is 1.
                                intensity = 0.08 + 0.92 * pulse;
                                break;
                            case 7:
                                // A ripple travelling along the strip. Negative sine lobes are cut
                                // to zero, so troughs rest at the 0.15 floor.
                                intensity = 0.15 + 0.85 * Math.Pow(Math.Max(0d, Math.Sin(pos * 18d - phase * 6d)), 2d);
                                break;
                        }
                    }
                    else if (isLianLi)
                    {
                        switch (effect)
                        {
                            case 0:
                                intensity = 0d;
                                break;
                            case 2:
                                intensity = 0.12 + 0.88 * pulse;
                                break;
                            case 3:
                                shade = RainbowColor(phase * 65d, 1d);
                                break;
                            case 4:
                                shade = RainbowColor(pos * 360d - phase * 80d, 1d);
                                break;
                            case 5:
                                // Alternates blocks of four tiles: tiles 0–3 primary, 4–7
                                // secondary, and so on.
                                shade = led % 8 < 4 ? primary : secondary;
                                break;
                            case 6:
                                intensity = 0.2 + 0.8 * (0.5 + 0.5 * Math.Sin(pos * 15d - phase * 6d));
                                break;
                            case 7:
                                // `phase * 0.15 % 1d` is evaluated left to right, so the spot
                                // centre wraps from 1 back to 0. Phase 10 gives a centre of 1.5 %
                                // 1 = 0.5. The spot reaches zero 0.2 away from its centre.
                                intensity = Math.Pow(Math.Max(0d, 1d - Math.Abs(pos - phase * 0.15 % 1d) * 5d), 2d);
                                break;
                            case 8:
                                shade = BlendColors(primary, secondary, pulse);
                                break;
                            case 9:
                                // A fill bar inside each 12-tile group. At phase 2 the count is
                                // (int)6 % 12 = 6, so tiles with led % 12 below 6 are full and the
                                // others sit at 0.08.
                                intensity = led % 12 < (int)(phase * 3d) % 12 ? 1d : 0.08;
                                break;
                            case 10:
                                // Each tile gets its own offset of 31 per index, so neighbours
                                // differ even when the whole strip shifts together.
                                shade = RainbowColor(led * 31 + phase * 65d, 1d);
                                break;
                            case 11:
                                shade = RainbowColor(phase * 70d, 1d);
                                break;
                            case 12:
                                // The same wrapping spot as effect 7, but narrower: it is zero at
                                // a distance of 0.125.
                                intensity = Math.Pow(Math.Max(0d, 1d - Math.Abs(pos - phase * 0.18 % 1d) * 8d), 2d);
                                break;
                        }
                    }
                    else if (isNzxt)
                    {
                        switch (effect)
                        {
                            case 0:
                                intensity = 0d;
                                break;
                            case 2:
                                intensity = 0.15 + 0.85 * pulse;
                                break;
                            case 3:
                                // Cubing the pulse keeps the strip dim most of the time with short
                                // bright peaks. For example, a pulse of 0.5 gives only 0.125.
                                intensity = Math.Pow(pulse, 3d);
                                break;
                            case 4:
                                shade = BlendColors(primary, secondary, pulse);
                                break;
                            case 5:
                                shade = RainbowColor(phase * 80d, 1d);
                                break;
                            case 6:
                                shade = RainbowColor(pos * 360d - phase * 85d, 1d);
                                break;
                            case 7:
                                shade = RainbowColor(phase * 70d, 1d);
                                intensity = 0.2 + 0.8 * pulse;
                                break;
                            case 8:
                                // A sparkle pattern. The sine argument changes in steps four times
                                // per phase unit, and the ninth power leaves only values near a
                                // peak visibly lit.
                                intensity = Math.Pow(Math.Max(0d, Math.Sin(led * 19.37 + Math.Floor(phase * 4d) * 7.13)), 9d);
                                break;
                            case 9:
                                // Each tile has a 2.5-radian offset, so neighbouring tiles breathe
                                // out of step.
                                intensity = 0.5 + 0.5 * Math.Sin(phase * 15d + led * 2.5);
                                break;
                            case 10:
                                // A lit window 0.25 wide whose start moves along with `phase *
                                // 0.15 % 1`. Tiles outside the window are dimmed to 0.08.
                                intensity = pos >= phase * 0.15 % 1d && pos < phase * 0.15 % 1d + 0.25 ? 1d : 0.08;
                                break;
                            case 11:
                                shade = led % 8 < 4 ? primary : secondary;
                                break;
                            case 12:
                                // The four-tile colour blocks shift by one tile each time phase *
                                // 5 passes a whole number, so they appear to march along the
                                // strip.
                                shade = (led + (int)(phase * 5d)) % 8 < 4 ? primary : secondary;
                                break;
                        }
                    }
                    // Razer's list has the ASUS indexes: Off, Static, Breathing, Colour cycle, Rainbow wave.
                    else if (isAsus || activeRgbController?.Manufacturer == "Razer")
                    {
                        switch (effect)
                        {
                            case 0:
                                intensity = 0d;
                                break;
                            case 2:
                                intensity = 0.12 + 0.88 * pulse;
                                break;
                            case 3:
                                shade = RainbowColor(phase * 70d, 1d);
                                break;
                            case 4:
                                shade = RainbowColor(pos * 360d - phase * 75d, 1d);
                                break;
                            case 5:
                                // With the π factor this blink repeats every 1/6 phase unit. Phase
                                // 0.05 gives sin(0.6π) > 0, so the strip is on; phase 0.1 gives
                                // sin(1.2π) < 0, so it is off.
                                intensity = Math.Sin(phase * 12d * Math.PI) > 0d ? 1d : 0d;
                                break;
                            case 6:
                                intensity = Math.Pow(Math.Max(0d, Math.Sin(led * 19.37 + Math.Floor(phase * 4d) * 7.13)), 9d);
                                break;
                            case 7:
                                intensity = Math.Pow(Math.Max(0d, 1d - Math.Abs(pos - phase * 0.17 % 1d) * 5d), 3d);
                                break;
                            case 8:
                                // The 18th power leaves only narrow glints where the sine is close
                                // to 1.
                                intensity = Math.Pow(Math.Max(0d, Math.Sin(led * 8.3 + phase * 5d)), 18d);
                                break;
                            case 9:
                                // Brightness and the primary/secondary mix follow the same
                                // travelling wave, so the brightest tiles are also closest to the
                                // secondary colour.
                                intensity = 0.12 + 0.88 * (0.5 + 0.5 * Math.Sin(pos * 12d - phase * 5d));
                                shade = BlendColors(primary, secondary, 0.5 + 0.5 * Math.Sin(pos * 12d - phase * 5d));
                                break;
                        }
                    }
                    else if (isGigabyte)
                    {
                        switch (effect)
                        {
                            case 0:
                                intensity = 0d;
                                break;
                            case 2:
                                intensity = 0.12 + 0.88 * pulse;
                                break;
                            case 3:
                                intensity = Math.Sin(phase * 12d * Math.PI) > 0d ? 1d : 0d;
                                break;
                            case 4:
                                // A double flash: tiles are on while the main sine is positive,
                                // and also while the sine delayed by 1.6 radians is above 0.8.
                                intensity = Math.Sin(phase * 12d * Math.PI) > 0d || Math.Sin(phase * 12d * Math.PI - 1.6) > 0.8 ? 1d : 0d;
                                break;
                            case 5:
                                shade = RainbowColor(phase * 70d, 1d);
                                break;
                        }
                    }
                    else if (isCorsair && owner.IsCorsairCommanderCore)
                    {
                        switch (effect)
                        {
                            case 0:
                                intensity = 0d;
                                break;
                            case 2:
                                intensity = 0.08 + 0.92 * pulse;
                                break;
                            case 3:
                                intensity = Math.Sin(phase * 12d * Math.PI) > 0d ? 1d : 0d;
                                break;
                            case 4:
                                // The colour drifts between primary and secondary at a rate set by
                                // sin(phase * 3). The brightness stays constant.
                                shade = BlendColors(primary, secondary, 0.5 + 0.5 * Math.Sin(phase * 3d));
                                break;
                            case 5:
                                shade = RainbowColor(phase * 70d, 1d);
                                break;
                            case 6:
                                // The colour switches between primary and secondary every whole
                                // phase unit while the strip breathes.
                                shade = phase % 2d < 1d ? primary : secondary;
                                intensity = 0.12 + 0.88 * pulse;
                                break;
                        }
                    }
                    else if (isCorsair)
                    {
                        switch (effect)
                        {
                            case 0:
                                intensity = 0d;
                                break;
                            case 2:
                                shade = RainbowColor(pos * 360d - phase * 75d, 1d);
                                break;
                            case 3:
                                shade = BlendColors(primary, secondary, pulse);
                                break;
                            case 4:
                                intensity = 0.1 + 0.9 * pulse;
                                // A blend weight of exactly 0 or 1 picks pure primary or pure
                                // secondary, and the pick switches each phase unit.
                                shade = BlendColors(primary, secondary, phase % 2d < 1d ? 0d : 1d);
                                break;
                            case 5:
                                shade = BlendColors(primary, secondary, 0.5 + 0.5 * Math.Sin(pos * 15d - phase * 5d));
                                break;
                            case 6:
                                intensity = Math.Pow(Math.Max(0d, Math.Sin(pos * 12d - phase * 7d)), 8d);
                                break;
                            case 7:
                                // Splits each 24-tile group into 16 segments that shift with
                                // phase. Roughly one segment in four is lit, and the rest sit at
                                // 0.08.
                                intensity = Math.Floor(pos * 16d - phase * 3d) % 4d == 0d ? 1d : 0.08;
                                break;
                            case 8:
                                intensity = Math.Sin(phase * 12d * Math.PI) > 0d ? 1d : 0d;
                                break;
                            case 9:
                                // A bar that fills from the start of each group up to `phase *
                                // 0.12 % 1`, then restarts. Unfilled tiles show at 0.05.
                                intensity = pos < phase * 0.12 % 1d ? 1d : 0.05;
                                break;
                            case 10:
                                shade = RainbowColor(pos * 360d + phase * 45d, 1d);
                                break;
                        }
                    }
                    else if (isAsrock)
                    {
                        switch (effect)
                        {
                            case 0:
                                intensity = 0d;
                                break;
                            case 2:
                                intensity = 0.12 + 0.88 * pulse;
                                break;
                            case 3:
                                intensity = Math.Sin(phase * 12d * Math.PI) > 0d ? 1d : 0d;
                                break;
                            case 4:
                                shade = RainbowColor(phase * 70d, 1d);
                                break;
                            case 5:
                                // The colour argument jumps every half phase unit, and the
                                // 37-per-tile offset gives each tile its own colour.
                                shade = RainbowColor(Math.Floor(phase * 2d) * 71d + led * 37, 1d);
                                break;
                            case 6:
                                shade = RainbowColor(pos * 360d - phase * 90d, 1d);
                                break;
                            case 7:
                                shade = RainbowColor(100d + phase * 60d + pos * 100d, 1d);
                                break;
                            case 8:
                                // A stepped ramp capped at 1. For example, pos 0.5 at phase 1
                                // gives floor(4 + 1) / 8 + 0.1 = 0.725.
                                intensity = Math.Min(1d, Math.Floor(pos * 8d + phase % 8d) / 8d + 0.1);
                                break;
                            case 9:
                                // The absolute value folds the negative lobes up, so brightness
                                // ripples between 0.3 and 1 without going dark.
                                intensity = 0.3 + 0.7 * Math.Abs(Math.Sin(pos * 20d - phase * 8d));
                                break;
                            case 10:
                                intensity = Math.Pow(Math.Max(0d, Math.Sin(pos * 15d - phase * 5d)), 5d);
                                break;
                            case 11:
                                shade = RainbowColor(phase * 90d + pos * 180d, 1d);
                                break;
                            case 12:
                                shade = RainbowColor(190d + pos * 70d + phase * 40d, 1d);
                                intensity = 0.4 + 0.6 * pulse;
                                break;
                            case 13:
                                shade = RainbowColor(pos * 360d - phase * 75d, 1d);
                                break;
                        }
                    }
                    else
                    {
                        switch (effect)
                        {
                            // Index 0 is not listed in this branch, so it draws solid primary.
                            // Case 1 here breathes, unlike the vendor branches above.
                            case 1:
                                intensity = 0.12 + 0.88 * pulse;
                                break;
                            case 2:
                                intensity = pulse > 0.52 ? 1d : 0.05;
                                break;
                            case 3:
                                // Because && binds tighter than ||, the strip is lit for phase % 2
                                // in [0, 0.22) or in (0.35, 0.57) and dimmed to 0.04 otherwise.
                                // That gives two quick flashes per two-unit cycle.
                                intensity = phase % 2d < 0.22 || phase % 2d > 0.35 && phase % 2d < 0.57 ? 1d : 0.04;
                                break;
                            case 4:
                                intensity = Math.Pow(Math.Max(0d, Math.Sin(phase * 9d + pos * 9d)), 12d);
                                break;
                            case 5:
                                // The spot centre runs with phase % 1.3, so it goes past the end
                                // of the group (up to 1.3) before restarting at 0. The light is a
                                // fixed 55% blend of the two colours.
                                intensity = Math.Pow(Math.Max(0d, 1d - Math.Abs((pos - phase % 1.3) * 3d)), 2d);
                                shade = BlendColors(primary, secondary, 0.55);
                                break;
                            case 6:
                                shade = RainbowColor(pos * 360d + phase * 65d, 1d);
                                break;
                            case 7:
                                // Two spots move in opposite directions, one at phase % 1.3 and
                                // one mirrored at 1 − that value. Each tile takes the brighter of
                                // the two.
                                intensity = Math.Max(
                                    Math.Pow(Math.Max(0d, 1d - Math.Abs(pos - phase % 1.3) * 4d), 2d),
                                    Math.Pow(Math.Max(0d, 1d - Math.Abs(pos - (1d - phase % 1.3)) * 4d), 2d));
                                shade = RainbowColor(pos * 360d + phase * 75d, 1d);
                                break;
                            case 8:
                                intensity = 0.35 + 0.65 * Math.Pow(pulse, 3d);
                                break;
                            case 9:
                                // The colour changes in steps, once every 1/0.7 ≈ 1.43 phase
                                // units, each step moving the argument by 55.
                                shade = RainbowColor(Math.Floor(phase * 0.7) * 55d, 1d);
                                break;
                            case 10:
                                // One wave drives both values, so bright tiles lean towards one
                                // colour and dim tiles towards the other.
                                double wave = Math.Sin((pos - phase * 0.3) * Math.PI * 2d);
                                intensity = 0.35 + 0.65 * wave * wave;
                                shade = BlendColors(primary, secondary, 0.5 + 0.5 * wave);
                                break;
                            case 11:
                                shade = RainbowColor((pos - phase * 0.12) * 360d, 1d);
                                break;
                            case 12:
                                intensity = Math.Pow(Math.Max(0d, 1d - Math.Abs(pos - (0.5 + 0.5 * Math.Sin(phase * 2d))) * 3d), 2d);
                                shade = BlendColors(primary, secondary, 0.65);
                                break;
                            case 13:
                                shade = RainbowColor(pos * 360d + phase * 90d, 1d);
                                intensity = pulse > 0.5 ? 1d : 0.07;
                                break;
                            case 14:
                                shade = RainbowColor(pos * 360d + phase * 55d, 1d);
                                intensity = 0.2 + 0.8 * Math.Pow(Math.Max(0d, Math.Sin(pos * 18d - phase * 4d)), 2d);
                                break;
                            case 15:
                                shade = RainbowColor(pos * 360d + phase * 70d, 1d);
                                intensity = 0.3 + 0.7 * Math.Abs(Math.Sin(pos * 12d - phase * 5d));
                                break;
                            case 16:
                                // Cycles through four steps about every 0.89 phase units: 0 is
                                // primary full, 1 is near-dark, 2 is secondary full and 3 is
                                // near-dark.
                                int step = (int)Math.Floor(phase * 4.5) % 4;
                                shade = step == 2 ? secondary : primary;
                                intensity = step == 0 || step == 2 ? 1d : 0.025;
                                break;
                            case 17:
                                // Each group is cut into 12 blocks of solid colour. Each block
                                // advances by 30 every half phase unit.
                                shade = RainbowColor((Math.Floor(pos * 12d) + Math.Floor(phase * 2d)) * 30d, 1d);
                                break;
                        }
                    }
                    // Effect intensity and slider brightness multiply into one 0–1 scale. For
                    // example, a shade of (255, 128, 0) with intensity 0.5 and level 0.8 gives
                    // scale 0.4, and the tile becomes (102, 51, 0).
                    double scale = Math.Clamp(intensity * level, 0d, 1d);
                    // A new brush is set on every tile each time this method runs, whether from a
                    // timer tick or a control change.
                    previewLeds[led].Background = new SolidColorBrush(Color.FromRgb(
                        (byte)Math.Clamp((int)Math.Round(shade.R * scale), 0, 255),
                        (byte)Math.Clamp((int)Math.Round(shade.G * scale), 0, 255),
                        (byte)Math.Clamp((int)Math.Round(shade.B * scale), 0, 255)));
                }
            }

            internal void RefreshVendorEffectsAndPreview()
            {
                // The vendor's mode list is reloaded first, and the phase is reset so the new
                // list's effect starts from the beginning.
                owner.RefreshModes();
                previewPhase = 0d;
                RenderPreview();
            }

            internal void OnPreviewTick(object sender, EventArgs e)
            {
                // Each tick moves the animation ahead by 0.012 plus the speed share. Speed 0 adds
                // 0.012 per tick, and speed 100 adds about 0.071.
                previewPhase += 0.012 + speed.Value / 1700d;
                RenderPreview();
            }

            internal void OnPreviewLoaded(object sender, RoutedEventArgs e)
            {
                RenderPreview();
                // The preview timer runs only while the preview is loaded; the unloaded handler
                // stops it again.
                previewTimer.Start();
            }

            internal void OnPreviewUnloaded(object sender, RoutedEventArgs e)
            {
                previewTimer.Stop();
            }

            internal void OnPreviewEffectChanged(object sender, SelectionChangedEventArgs e)
            {
                // A new effect choice restarts the animation from phase 0 so it begins at its
                // first frame.
                previewPhase = 0d;
                RenderPreview();
            }

            internal void OnPreviewHexChanged(object sender, TextChangedEventArgs e)
            {
                // Colour, pixel-list and brightness edits redraw at once instead of waiting for
                // the next timer tick.
                RenderPreview();
            }

            internal void OnPreviewHex2Changed(object sender, TextChangedEventArgs e)
            {
                RenderPreview();
            }

            internal void OnPreviewPixelsChanged(object sender, TextChangedEventArgs e)
            {
                RenderPreview();
            }

            internal void OnPreviewBrightnessChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                RenderPreview();
            }

            internal void InvokeRunEffect()
            {
                // This calls whatever action the page stored in its runEffect field.
                runEffect();
            }

            internal void QueueLiveUpdate()
            {
                // Nothing is queued unless an effect or a static colour has already been applied.
                if (!effectActive && !staticActive)
                {
                    return;
                }
                // Restarting the timer on every change debounces a burst of slider or text edits.
                // Only the last change reaches OnLiveTimerTick.
                liveTimer.Stop();
                liveTimer.Start();
            }

            internal bool RunEffectIfAnimated()
            {
                // The effect named "Statyczny" is skipped and reported as false. Any other
                // selection runs the stored effect and returns true.
                if (owner.SelectedEffect() == "Statyczny")
                {
                    return false;
                }
                runEffect();
                return true;
            }

            internal void ApplyEffect()
            {
                // The running effect is stopped first, so an old animation timer cannot overwrite
                // what this call sends. This happens even if validation below fails.
                owner.StopRgbEffect();
                try
                {
                    string selected = owner.SelectedEffect();
                    // First throws when no mode has the selected name. The catch block below shows
                    // that message like any other error.
                    var mode = owner.RgbModes().First(m => m.Name == selected);
                    // Both colours must be exactly # plus six hex digits after trimming. This is
                    // stricter than the preview, which falls back to default colours.
                    if (!Regex.IsMatch(hex.Text.Trim(), "^#[0-9a-fA-F]{6}$"))
                    {
                        throw new InvalidOperationException("Niepoprawny kolor HEX.");
                    }
                    Color color = (Color)ColorConverter.ConvertFromString(hex.Text.Trim());
                    if (!Regex.IsMatch(hex2.Text.Trim(), "^#[0-9a-fA-F]{6}$"))
                    {
                        throw new InvalidOperationException("Niepoprawny drugi kolor HEX.");
                    }
                    Color color2 = (Color)ColorConverter.ConvertFromString(hex2.Text.Trim());
                    // The brightness is rounded and clamped to a whole 0–100 percent before it is
                    // sent to the hardware.
                    byte brightnessPercent = (byte)Math.Clamp((int)Math.Round(brightness.Value), 0, 100);
                    owner.ConfigureThermaltakeLedLayout();
                    // Thermaltake per-LED mode writes the colours from the pixel list straight to
                    // each selected zone. It ignores the speed and the mode call used by other
                    // effects.
                    if (activeRgbController?.Manufacturer == "Thermaltake" && mode.Mode == 8)
                    {
                        var ledColors = owner.CollectFailSafePixelColors();
                        IRgbControllerDriver ttDriver = RgbControllerRegistry.GetDriver(activeRgbController);
                        foreach (string zone in owner.SelectedChannels())
                        {
                            // Only three Thermaltake driver types take per-LED colours. Any other
                            // driver throws, and the message appears in effectStatus.
                            if (ttDriver is ThermaltakeRiingPlusRgbControllerDriver riingPlus)
                                riingPlus.SetLedColors(activeRgbController, zone, ledColors, brightnessPercent);
                            else if (ttDriver is ThermaltakeDpsgRgbControllerDriver dpsg)
                                dpsg.SetLedColors(activeRgbController, zone, ledColors, brightnessPercent);
                            else if (ttDriver is ThermaltakeRiingTrioRgbControllerDriver riingTrio)
                                riingTrio.SetLedColors(activeRgbController, zone, ledColors, brightnessPercent);
                            else
                                throw new InvalidOperationException("Sterownik Thermaltake nie jest dostępny.");
                        }
                        effectActive = true;
                        staticActive = false;
                        rgbOff = false;
                        effectStatus.Text = "";
                        effectStatus.Visibility = Visibility.Collapsed;
                        RenderPreview();
                        // The return skips the generic path below, because the per-LED colours
                        // have already been written.
                        return;
                    }
                    // Maps the 0–100 slider to three speed steps on the drivers' 0–100 scale:
                    // below 34 is 0, below 67 is 50, otherwise 100.
                    byte speedLevel = (byte)(speed.Value < 34d ? 0 : speed.Value < 67d ? 50 : 100);
                    // What the software animations below read on every frame.
                    RgbEffectState effectState = new RgbEffectState { selected = selected, color = color, color2 = color2, brightnessPercent = brightnessPercent, mode = mode, page = this };
                    // Modes 240–244 on a Commander Core are animated in software. A timer sends a
                    // frame every 300 ms, reading the state captured in effectState.
                    if (owner.IsCorsairCommanderCore && mode.Mode >= 240 && mode.Mode <= 244)
                    {
                        RgbControllerInfo controller = activeRgbController;
                        IRgbControllerDriver driver = RgbControllerRegistry.GetDriver(controller);
                        string[] targetZones = owner.SelectedChannels().ToArray();
                        DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                        timer.Tick += new RgbStaticEffectAnimation { controller = controller, driver = driver, targetZones = targetZones, state = effectState }.OnTick;
                        // The timer is kept on the owner, so StopRgbEffect can end it later and
                        // the live-update tick can tell that an animation is running.
                        owner.rgbEffectTimer = timer;
                        timer.Start();
                    }
                    else if (activeRgbController?.Manufacturer == "ASUS" && mode.Mode >= 240 && mode.Mode <= 244)
                    {
                        string[] targetZones = owner.SelectedChannels().ToArray();
                        DispatcherTimer timer = new DispatcherTimer();
                        // Higher speed shortens the interval. Speed 0 gives 650 ms, speed 50 gives
                        // 450 ms and speed 100 gives 250 ms, and the clamp holds it within 220–650
                        // ms.
                        timer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(650 - (int)(speed.Value * 4d), 220, 650));
                        timer.Tick += new AuraSoftwareEffectAnimation { targetZones = targetZones, state = effectState }.OnTick;
                        owner.rgbEffectTimer = timer;
                        timer.Start();
                    }
                    else
                    {
                        // All other modes are sent once per selected zone, and the controller runs
                        // them itself.
                        foreach (string zone in owner.SelectedChannels())
                        {
                            owner.ApplySelectedRgbEffect(zone, mode.Mode, color, color2, brightnessPercent, speedLevel, mode.Rainbow);
                        }
                    }
                    // These flags tell the live-update logic that an effect, not a static colour,
                    // is now on the hardware.
                    effectActive = true;
                    staticActive = false;
                    rgbOff = false;
                    effectStatus.Text = "";
                    effectStatus.Visibility = Visibility.Collapsed;
                    RenderPreview();
                }
                catch (Exception ex)
                {
                    // On failure the error is shown and the flags are left as they were. The
                    // previous effect has already been stopped by that point.
                    effectStatus.Text = "RGB: " + ex.Message;
                    effectStatus.Visibility = Visibility.Visible;
                }
            }

            internal void OnLiveTimerTick(object sender, EventArgs e)
            {
                // Stopping first makes each debounced change fire only once.
                liveTimer.Stop();
                // The tick is skipped if a write is still in progress, if nothing has been
                // applied, if the lights are off, or if the Lighting page is not the current one.
                if ((liveWriteBusy || !effectActive && !staticActive) | rgbOff || owner.current != "Lighting")
                {
                    return;
                }
                // The busy flag is cleared in the finally block, so early returns and exceptions
                // also release it.
                liveWriteBusy = true;
                try
                {
                    byte brightnessPercent = (byte)Math.Clamp((int)Math.Round(brightness.Value), 0, 100);
                    if (effectActive)
                    {
                        // A software animation is already sending frames from its own timer, so no
                        // extra write is made here.
                        if (owner.rgbEffectTimer != null)
                        {
                            return;
                        }
                        string selected = owner.SelectedEffect();
                        var mode = owner.RgbModes().First(m => m.Name == selected);
                        // These colours are not checked with the regex. A hex value the converter
                        // rejects throws, and the catch reports it in effectStatus.
                        Color color = (Color)ColorConverter.ConvertFromString(hex.Text.Trim());
                        Color color2 = (Color)ColorConverter.ConvertFromString(hex2.Text.Trim());
                        byte speedLevel = (byte)(speed.Value < 34d ? 0 : speed.Value < 67d ? 50 : 100);
                        owner.ConfigureThermaltakeLedLayout();
                        // Same per-LED Thermaltake dispatch as in ApplyEffect, sending the current
                        // pixel list to each selected zone.
                        if (activeRgbController?.Manufacturer == "Thermaltake" && mode.Mode == 8)
                        {
                            var ledColors = owner.CollectFailSafePixelColors();
                            IRgbControllerDriver ttDriver = RgbControllerRegistry.GetDriver(activeRgbController);
                            foreach (string zone in owner.SelectedChannels())
                            {
                                if (ttDriver is ThermaltakeRiingPlusRgbControllerDriver riingPlus)
                                    riingPlus.SetLedColors(activeRgbController, zone, ledColors, brightnessPercent);
                                else if (ttDriver is ThermaltakeDpsgRgbControllerDriver dpsg)
                                    dpsg.SetLedColors(activeRgbController, zone, ledColors, brightnessPercent);
                                else if (ttDriver is ThermaltakeRiingTrioRgbControllerDriver riingTrio)
                                    riingTrio.SetLedColors(activeRgbController, zone, ledColors, brightnessPercent);
                                else
                                    throw new InvalidOperationException("Sterownik Thermaltake nie jest dostępny.");
                            }
                        }
                        else
                        {
                            foreach (string zone in owner.SelectedChannels())
                            {
                                owner.ApplySelectedRgbEffect(zone, mode.Mode, color, color2, brightnessPercent, speedLevel, mode.Rainbow);
                            }
                        }
                    }
                    else
                    {
                        // With a static colour active, only the primary colour and the brightness
                        // are resent to each selected zone.
                        Color color = (Color)ColorConverter.ConvertFromString(hex.Text.Trim());
                        foreach (string zone in owner.SelectedChannels())
                        {
                            owner.ApplySelectedRgbColor(zone, color, brightnessPercent);
                        }
                    }
                    effectStatus.Text = "";
                    effectStatus.Visibility = Visibility.Collapsed;
                }
                catch (Exception ex)
                {
                    effectStatus.Text = "RGB: " + ex.Message;
                    effectStatus.Visibility = Visibility.Visible;
                }
                finally
                {
                    liveWriteBusy = false;
                }
            }

            internal void OnHexChangedQueueColor(object sender, TextChangedEventArgs e)
            {
                // Hex edits go through the page's queueColorUpdate action instead of
                // QueueLiveUpdate directly.
                queueColorUpdate();
            }

            internal void OnHex2ChangedQueueColor(object sender, TextChangedEventArgs e)
            {
                queueColorUpdate();
            }

            internal void OnBrightnessChangedLive(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                // Brightness, speed, effect and pixel-list changes all feed the same debounced
                // live update.
                QueueLiveUpdate();
            }

            internal void OnSpeedChangedLive(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                QueueLiveUpdate();
            }

            internal void OnEffectChangedLive(object sender, SelectionChangedEventArgs e)
            {
                QueueLiveUpdate();
            }

            internal void OnPixelsChangedLive(object sender, TextChangedEventArgs e)
            {
                QueueLiveUpdate();
            }

            internal void OnEffectSelectionReset(object sender, SelectionChangedEventArgs e)
            {
                // Changing the effect stops the running one and clears effectActive but keeps
                // staticActive. A static colour therefore stays eligible for live updates.
                owner.StopRgbEffect();
                effectActive = false;
                liveTimer.Stop();
            }

            internal void OnControllerSelectionReset(object sender, SelectionChangedEventArgs e)
            {
                // Changing the controller clears both flags, so nothing is resent to the newly
                // selected device until it is applied again.
                owner.StopRgbEffect();
                effectActive = false;
                staticActive = false;
                liveTimer.Stop();
            }

            internal void OnLightingUnloaded(object sender, RoutedEventArgs e)
            {
                // Stopping the timer here prevents a pending debounced write from firing after the
                // page is gone.
                liveTimer.Stop();
            }

            internal void SaveOnHexChanged(object sender, TextChangedEventArgs e)
            {
                // Every edit to a colour, brightness, speed, effect or zone saves the lighting
                // settings at once, with no debounce.
                owner.PersistLightingSettings();
            }

            internal void SaveOnHex2Changed(object sender, TextChangedEventArgs e)
            {
                owner.PersistLightingSettings();
            }

            internal void SaveOnBrightnessChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                owner.PersistLightingSettings();
            }

            internal void SaveOnSpeedChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                owner.PersistLightingSettings();
            }

            internal void SaveOnEffectChanged(object sender, SelectionChangedEventArgs e)
            {
                owner.PersistLightingSettings();
            }

            internal void SaveOnZoneChanged(object sender, SelectionChangedEventArgs e)
            {
                owner.PersistLightingSettings();
            }
        }

        /// <summary>
        /// One instance is created per swatch, holding that swatch's colour and the page it belongs
        /// to. A click writes the colour as uppercase #RRGGBB, a form that passes the hex check in
        /// ApplyEffect. It goes into the second hex box when activeColor is 2 and into the first
        /// box otherwise. Setting Text raises TextChanged, so any handlers attached to that box run
        /// as if the user had typed it.
        /// </summary>
        private sealed class SwatchClickHandler
        {
            public Color color;
            public LightingPage owner;

            internal void OnSwatchClicked(object sender, MouseButtonEventArgs e)
            {
                if (owner.activeColor == 2)
                {
                    owner.hex2.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
                    return;
                }
                owner.hex.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            }
        }
    }
}

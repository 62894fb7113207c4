/*
 * Defines presets as lists of numeric settings stored in the BepInEx config. Each Setting binds
 * its value plus an editable slider minimum, maximum and step, checks them against fixed hard
 * limits, and converts between slider fractions and snapped values. A Preset adds settings under a
 * section named for its facility kind. Snapshot copies the valid current values into a
 * PresetSnapshot dictionary that apply jobs receive.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Configuration;

namespace QuavaVex.LogisticsArchitect;

internal sealed class Setting
{
    public readonly string Key;
    public readonly string Label;
    public readonly string Unit;
    public readonly double HardMin;
    public readonly double HardMax;
    public readonly bool Integral;
    public readonly bool Boolean;
    public readonly ConfigEntry<double> Value;
    public readonly ConfigEntry<double> Minimum;
    public readonly ConfigEntry<double> Maximum;
    public readonly ConfigEntry<double> Step;

    public Setting(ConfigFile config, string section, string key, string label, string unit,
        double value, double min, double max, double step, double hardMin, double hardMax,
        bool integral = false, bool boolean = false)
    {
        Key = key; Label = label; Unit = unit;
        HardMin = hardMin; HardMax = hardMax; Integral = integral; Boolean = boolean;
        // The value lives in the kind's section and the limits in a parallel .SliderLimits
        // section, keyed by the setting key plus Minimum, Maximum or Step.
        Value = config.Bind(section, key, value, label + (unit.Length == 0 ? "" : " (" + unit + ")") + ". Saved preset; only Apply or new-building configuration changes buildings.");
        // Users may tune sliders and steps; invalid saved values fall back to
        // the defaults below.
        Minimum = config.Bind(section + ".SliderLimits", key + "Minimum", min, "Editable slider minimum. Does not change the preset or existing buildings.");
        Maximum = config.Bind(section + ".SliderLimits", key + "Maximum", max, "Editable slider maximum. Does not expand physical carrier arrays or change existing buildings.");
        Step = config.Bind(section + ".SliderLimits", key + "Step", step, "Slider increment in the displayed units.");
        // A saved value that is not finite, lies outside HardMin..HardMax, or is fractional for an
        // integral setting reverts to the default; an invalid range resets all three limits
        // together so they stay consistent.
        if (!ValidValue(Value.Value)) { Value.Value = value; }
        if (!ValidRange(Minimum.Value, Maximum.Value, Step.Value))
        {
            Minimum.Value = min; Maximum.Value = max; Step.Value = step;
        }
    }

    public static bool Finite(double number) { return !double.IsNaN(number) && !double.IsInfinity(number); }
    public bool ValidValue(double number)
    {
        return Finite(number) && number >= HardMin && number <= HardMax &&
            (!Integral || number == Math.Round(number));
    }
    /// <summary>
    /// Both ends must be valid values with min below max, and the step must be positive, finite,
    /// integral when required and no larger than the span; for example 0..10 with step 20 fails.
    /// </summary>
    public bool ValidRange(double min, double max, double step)
    {
        return ValidValue(min) && ValidValue(max) && min < max &&
            Finite(step) && step > 0d && step <= max - min &&
            (!Integral || step == Math.Round(step));
    }
    public bool SetValue(double number)
    {
        if (!ValidValue(number)) { return false; }
        Value.Value = number;
        return true;
    }
    public bool SetRange(double min, double max, double step)
    {
        if (!ValidRange(min, max, step)) { return false; }
        Minimum.Value = min; Maximum.Value = max; Step.Value = step;
        return true;
    }

    /// <summary>
    /// Fraction of the slider span, clamped to 0..1; value 15 on 10..20 gives 0.5, and a value
    /// outside the editable range pins to an end.
    /// </summary>
    public double Normalize()
    {
        return Math.Max(0d, Math.Min(1d,
            (Value.Value - Minimum.Value) / (Maximum.Value - Minimum.Value)));
    }
    /// <summary>
    /// Snaps to whole steps counted from Minimum, then clamps: on 0..100 with step 5, fraction 0.43
    /// gives 43, and 43/5 = 8.6 rounds to 9, so 45. On 0..10 with step 6, fraction 0.95 rounds up
    /// to 12 and the clamp returns 10.
    /// </summary>
    public double FromSlider(double fraction)
    {
        double value = Minimum.Value + Math.Max(0d, Math.Min(1d, fraction)) * (Maximum.Value - Minimum.Value);
        value = Minimum.Value + Math.Round((value - Minimum.Value) / Step.Value) * Step.Value;
        value = Math.Max(Minimum.Value, Math.Min(Maximum.Value, value));
        if (!Integral) { return value; }
        return Math.Round(value);
    }
}

internal sealed class Preset
{
    public readonly Facility Kind;
    public readonly string Name;
    public readonly ConfigEntry<bool> OnBuild;
    public readonly List<Setting> Settings = new List<Setting>();
    private readonly ConfigFile config;
    public Preset(ConfigFile config, Facility kind, string name)
    {
        this.config = config; Kind = kind; Name = name;
        // Bound in the section named after the kind, the same section as its settings, and on by
        // default.
        OnBuild = config.Bind(kind.ToString(), "ConfigureNewBuildings", true,
            "Apply this preset when a matching facility is built. Existing facilities require Apply.");
    }
    public Setting Add(string key, string label, string unit, double value, double min, double max,
        double step, double hardMin, double hardMax, bool integral = false, bool boolean = false)
    {
        Setting setting = new Setting(config, Kind.ToString(), key, label, unit, value, min, max,
            step, hardMin, hardMax, integral, boolean);
        Settings.Add(setting);
        return setting;
    }
    public void Flag(string key, string label, bool value)
    {
        // Booleans are integral settings fixed to 0..1 with step 1, so the slider limits cannot
        // widen them.
        Add(key, label, "", value ? 1 : 0, 0, 1, 1, 0, 1, true, true);
    }
    public PresetSnapshot Snapshot(string only)
    {
        PresetSnapshot snapshot = new PresetSnapshot(Kind);
        foreach (Setting setting in Settings)
        {
            // Range values are read before filtering, so even a single-setting Apply carries the
            // vessel range and the unlimited flag; if a key repeats, the last one wins.
            if (setting.Key == "VesselRange") { snapshot.VesselRangeLY = setting.Value.Value; }
            if (setting.Key == "UnlimitedVesselRange") { snapshot.UnlimitedRange = setting.Value.Value != 0; }
        }
        foreach (Setting setting in Settings)
        {
            // Only the matching key passes when only is set; keys must be unique within a preset,
            // since Dictionary.Add throws on a repeat.
            if (only != null && only != setting.Key) { continue; }
            // Skip a value a hand-edited config made invalid rather than
            // dropping the whole preset.
            if (setting.ValidValue(setting.Value.Value)) { snapshot.Values.Add(setting.Key, setting.Value.Value); }
        }
        return snapshot;
    }
}

internal sealed class PresetSnapshot
{
    public readonly Facility Kind;
    public double VesselRangeLY;
    public bool UnlimitedRange;
    public readonly Dictionary<string, double> Values = new Dictionary<string, double>();
    public PresetSnapshot(Facility kind) { Kind = kind; }
    public bool Has(string key) { return Values.ContainsKey(key); }
    /// <summary>
    /// Throws for an absent key; check Has first, since Snapshot leaves out filtered and invalid
    /// settings.
    /// </summary>
    public double Get(string key) { return Values[key]; }
}

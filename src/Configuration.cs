using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace QuavaVex.LogisticsArchitect
{
    // One adjustable number
    internal sealed class Setting
    {
        public readonly string Key; // Setting identifier
        public readonly string Label; // Display name
        public readonly string Unit; // Display unit
        public readonly double HardMin; // Min boundary
        public readonly double HardMax; // Max boundary
        public readonly bool Integral; // Integer only
        public readonly bool Boolean; // Bool storage
        public readonly ConfigEntry<double> Value; // Stored value
        public readonly ConfigEntry<double> Minimum; // UI min
        public readonly ConfigEntry<double> Maximum; // UI max
        public readonly ConfigEntry<double> Step; // UI increment
        
        // Setting constructor
        public Setting(ConfigFile config, string section, string key, string label, string unit, double value, double min,
            double max, double step, double hardMin, double hardMax, bool integral = false, bool boolean = false)
        {
            Key = key; // Store key
            Label = label; // Store label
            Unit = unit; // Store unit
            HardMin = hardMin; // Safety floor
            HardMax = hardMax; // Safety ceiling
            Integral = integral; // Rounding rule
            Boolean = boolean; // Boolean rule
            Value = config.Bind(section, key, value, label + (unit.Length == 0 ? "" : " (" + unit + ")") +
                ". Saved preset; only Apply or new-building configuration changes buildings."); // Bind preset
            Minimum = config.Bind(section + ".SliderLimits", key + "Minimum", min, "Editable slider minimum. Does not change the preset or existing buildings."); // Bind min
            Maximum = config.Bind(section + ".SliderLimits", key + "Maximum", max, "Editable slider maximum. Does not expand physical carrier arrays or change existing buildings."); // Bind max
            Step = config.Bind(section + ".SliderLimits", key + "Step", step, "Slider increment in the displayed units."); // Bind step
            if (!ValidValue(Value.Value)) // Old/corrupt value
            {
                Value.Value = value; // Use default
            }
            if (!ValidRange(Minimum.Value, Maximum.Value, Step.Value)) // Bad ui values
            {
                Minimum.Value = min; // Use default min
                Maximum.Value = max; // Use default max
                Step.Value = step; // Use default step
            }
        }

        // Reject NaN and infinity
        public static bool Finite(double number)
        {
            return !double.IsNaN(number) && !double.IsInfinity(number);
        }

        // Current preset validity
        public bool ValidValue(double number)
        {
            return Finite(number) && number >= HardMin && number <= HardMax && (!Integral || number == Math.Round(number));
        }

        // Slider bounds validation
        public bool ValidRange(double min, double max, double step)
        {
            return ValidValue(min) && ValidValue(max) && min < max && Finite(step) && step > 0 && step <= max - min
                && (!Integral || step == Math.Round(step));
        }

        // Modify preset value
        public bool SetValue(double number)
        {
            if (!ValidValue(number))
            {
                return false; // Reject invalid
            }
            Value.Value = number; // Store new preset
            return true; // Accepted
        }

        // Modify UI bounds
        public bool SetRange(double min, double max, double step)
        {
            if (!ValidRange(min, max, step))
            {
                return false; // Reject invalid
            }
            Minimum.Value = min; // Store new min
            Maximum.Value = max; // Store new max
            Step.Value = step; // Store new step
            return true; // Accepted
        }

        // Calculate slider position
        public double Normalize()
        {
            return Math.Max(0, Math.Min(1, (Value.Value - Minimum.Value) / (Maximum.Value - Minimum.Value)));
        }

        // Calculate value from slider
        public double FromSlider(double fraction)
        {
            double raw = Minimum.Value + Math.Max(0, Math.Min(1, fraction)) * (Maximum.Value - Minimum.Value); // Raw match
            double rounded = Minimum.Value + Math.Round((raw - Minimum.Value) / Step.Value) * Step.Value; // Snap to step
            rounded = Math.Max(Minimum.Value, Math.Min(Maximum.Value, rounded)); // Clamp bounds
            return Integral ? Math.Round(rounded) : rounded; // Round integers
        }
    }

    // A named facility preset
    internal sealed class Preset
    {
        public readonly Facility Kind; // Facility type
        public readonly string Name; // Display name
        public readonly ConfigEntry<bool> OnBuild; // Auto config rule
        private readonly ConfigFile config; // Storage ref
        public readonly List<Setting> Settings = new List<Setting>(); // Child settings

        // Preset constructor
        public Preset(ConfigFile config, Facility kind, string name)
        {
            this.config = config; // Store config
            Kind = kind; // Store type
            Name = name; // Store name
            OnBuild = config.Bind(kind.ToString(), "ConfigureNewBuildings", true, "Apply this preset when a matching facility is built. Existing facilities require Apply."); // Auto default
        }

        // Add a numeric setting
        public Setting Add(string key, string label, string unit, double value, double min, double max,
            double step, double hardMin, double hardMax, bool integral = false, bool boolean = false)
        {
            Setting setting = new Setting(config, Kind.ToString(), key, label, unit, value, min, max, step,
                hardMin, hardMax, integral, boolean); // New setting
            Settings.Add(setting); // Track setting
            return setting; // Return instance
        }

        // Add boolean toggle
        public void Flag(string key, string label, bool value)
        {
            Add(key, label, "", value ? 1 : 0, 0, 1, 1, 0, 1, true, true);
        }

        // Create a recipe copy
        public PresetSnapshot Snapshot(string only)
        {
            PresetSnapshot snapshot = new PresetSnapshot(Kind); // Empty copy
            foreach (Setting setting in Settings)
            {
                if (setting.Key == "VesselRange")
                {
                    snapshot.VesselRangeLY = setting.Value.Value; // Raw range
                }
                if (setting.Key == "UnlimitedVesselRange")
                {
                    snapshot.UnlimitedRange = setting.Value.Value != 0; // Raw bool
                }
            }
            foreach (Setting setting in Settings)
            {
                if (only == null || only == setting.Key)
                {
                    if (setting.ValidValue(setting.Value.Value))
                    {
                        snapshot.Values.Add(setting.Key, setting.Value.Value); // Safe copy
                    }
                }
            }
            return snapshot; // Finished snapshot
        }
    }

    // Recipe data copy
    internal sealed class PresetSnapshot
    {
        public readonly Facility Kind; // Facility type
        public double VesselRangeLY; // Vessel range value
        public bool UnlimitedRange; // Endless range
        public readonly Dictionary<string, double> Values = new Dictionary<string, double>(); // Option map

        // Snapshot constructor
        public PresetSnapshot(Facility kind)
        {
            Kind = kind; // Save type
        }

        // Access helper metrics
        public bool Has(string key)
        {
            return Values.ContainsKey(key); // Check existence
        }

        public double Get(string key)
        {
            return Values[key]; // Get value
        }
    }

    // All editable settings
    internal sealed class Settings
    {
        public readonly ConfigEntry<bool> Enabled; // Global toggle
        public readonly ConfigEntry<bool> FillCarriers; // Auto fill rule
        public readonly List<Preset> Presets = new List<Preset>(); // Family list

        // Settings entry point
        public Settings(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true, "Enable Logistics Architect."); // Master switch
            FillCarriers = config.Bind("General", "FillCarriersFromInventory", true, "Automatic and manual carrier filling takes real bots/drones/vessels from Icarus's normal inventory first, then logistics slots on the same planet. Existing carriers are never removed."); // Fill logic

            Preset pls = Add(config, Facility.PLS, "Planetary Logistics Stations (PLS)"); // PLS preset
            Station(pls, false); // Planetary station settings

            Preset ils = Add(config, Facility.ILS, "Interstellar Logistics Stations (ILS)"); // ILS preset
            Station(ils, true); // Interstellar station settings

            Preset distributors = Add(config, Facility.Distributors, "Logistics Distributors"); // Dispenser preset
            Power(distributors, 9, 0.9, 9, 0.3); // Low power
            distributors.Add("Bots", "Bots to fill", "", 10, 0, 100, 1, 0, 1000000, true); // Bot fill
            distributors.Flag("AutoReplenishBots", "Native automatic bot replenishment", false); // Native Auto

            Preset miners = Add(config, Facility.AdvancedMiners, "Advanced Mining Machines"); // Miner preset
            miners.Add("MiningSpeed", "Collecting speed", "%", 300, 100, 1000, 10, 1, 1000000, true); // Vein speed
            Piler(miners); // Output settings

            Preset battleBases = Add(config, Facility.BattleBases, "Battlefield Analysis Bases"); // Battle preset
            Power(battleBases, 12, 1.2, 12, 0.3); // Meager power
        }

        // Append preset to list
        private Preset Add(ConfigFile config, Facility kind, string name)
        {
            Preset preset = new Preset(config, kind, name); // New preset
            Presets.Add(preset); // Track preset
            return preset; // Return instance
        }

        // Standard power setting
        private static void Power(Preset p, double value, double min, double max, double step)
        {
            p.Add("PowerMW", "Maximum charging power", "MW", value, min, max, step, 0, 1000000000); // Add charge
        }

        // Standard output setting
        private static void Piler(Preset p)
        {
            p.Add("Piler", "Outgoing stack size (0 = technology)", "", 4, 0, 30, 1, 0, 255, true); // Add output
        }

        // Shared station settings
        private static void Station(Preset p, bool stellar)
        {
            Power(p, stellar ? 9000 : 360, stellar ? 30 : 6, stellar ? 9000 : 360, stellar ? 15 : 3); // PLS ILS power
            p.Add("DroneRange", "Drone transport range", "degrees", 180, 1, 180, 1, 0, 180); // Drone reach
            p.Add("DroneLoad", "Minimum drone load", "%", 100, 1, 100, 1, 1, 100, true); // Load fraction
            Piler(p); // Output settings
            p.Add("Drones", "Drones to fill", "", stellar ? 100 : 50, 0, stellar ? 100 : 50, 1, 0, 1000000, true); // Drones fill
            p.Flag("AutoReplenishDrones", "Native automatic drone replenishment", false); // Native Auto
            if (!stellar)
            {
                return; // Skip vessel settings
            }
            p.Add("VesselRange", "Vessel transport range", "LY", 60, 1, 60, 1, 0, 1000000000); // Vessel reach
            p.Flag("UnlimitedVesselRange", "Unlimited vessel transport range", true); // Endless reach
            p.Add("WarpDistance", "Warp activation distance", "AU", 2, 0, 60, 0.5, 0, 1000000000); // Warp gate
            p.Add("VesselLoad", "Minimum vessel load", "%", 100, 1, 100, 1, 1, 100, true); // Load fraction
            p.Add("Vessels", "Vessels to fill", "", 20, 0, 20, 1, 0, 1000000, true); // Vessels fill
            p.Flag("AutoReplenishVessels", "Native automatic vessel replenishment", false); // Native Auto
            p.Flag("IncludeCollectors", "Include orbital collectors", true); // Relay flag
            p.Flag("RequireWarpers", "Require warpers", true); // Warper req
            p.Flag("RemoteStorage", "Set remote slot modes to Storage", false); // Slot mode
        }
    }
}

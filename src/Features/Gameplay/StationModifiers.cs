/*
 * Lets configuration override the capacities and production times of crafting stations by
 * rewriting their fields through reflection. The constructor binds one config section per station
 * kind. Track maps a live station component to one of those kinds, records each affected field's
 * original value and applies the override immediately. New stations reach Track through an Awake
 * postfix via Current, and existing ones through Initialize. Tick reapplies overrides after a
 * relevant setting change and drops destroyed stations, while Dispose puts the original values
 * back. A separate prefix stops honey from increasing once the stored level reaches the hive's
 * current maximum.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Ironbound.Features.Gameplay
{
    internal sealed class StationModifiers : IDisposable
    {
        /// <summary>
        /// The Awake patch only tracks new stations while this is set; when it is null, spawned
        /// stations keep their original values.
        /// </summary>
        internal static StationModifiers Current;
        /// <summary>
        /// Initialize scans for these component types, and the Awake patch targets the same list.
        /// </summary>
        internal static readonly Type[] Types =
        {
            typeof(Smelter), typeof(SapCollector), typeof(Beehive), typeof(Fermenter), typeof(CookingStation)
        };
        private sealed class Settings
        {
            internal ConfigEntry<int> Fuel;
            internal ConfigEntry<int> Input;
            internal ConfigEntry<int> Output;
            internal ConfigEntry<float> Speed;
        }
        private sealed class Override
        {
            internal object Target;
            internal FieldInfo Field;
            /// <summary>
            /// The original is captured once in Track, and Apply always derives from it, so
            /// reapplying does not compound. For example, a 30 s time at speed 2 becomes 15 s on
            /// every apply, never 7.5 s.
            /// </summary>
            internal object Original;
            internal Func<object, object> Value;
            internal void Apply() { Field.SetValue(Target, Value(Original)); }
            internal void Restore() { Field.SetValue(Target, Original); }
        }
        private readonly ConfigFile config;
        private readonly Dictionary<string, Settings> settings = new Dictionary<string, Settings>(StringComparer.Ordinal);
        private readonly Dictionary<Component, List<Override>> tracked = new Dictionary<Component, List<Override>>();
        /// <summary>
        /// Holds every entry bound here, and Changed reacts only to entries in this list.
        /// </summary>
        internal readonly List<ConfigEntryBase> Synced = new List<ConfigEntryBase>();
        private bool dirty;
        private float nextPrune;
        internal StationModifiers(ConfigFile config)
        {
            this.config = config;
            Add("smelter", "Smelter", true, true);
            Add("blastfurnace", "BlastFurnace", true, true);
            Add("charcoal_kiln", "CharcoalKiln", false, true);
            Add("windmill", "Windmill", false, true);
            Add("spinningwheel", "SpinningWheel", false, true);
            Add("eitrrefinery", "EitrRefinery", true, true);
            Add("sap", "SapExtractor", false, false, true);
            Add("honey", "Beehive", false, false, true);
            Add("fermenter", "Fermenter", false, false, false);
            Add("oven", "Oven", true, false, false);
            Add("cooking", "CookingStations", false, false, false);
            config.SettingChanged += Changed;
        }
        /// <summary>
        /// The flags decide which capacity entries exist for a station, while the speed entry is
        /// always bound. Keys must be unique because settings.Add throws on duplicates.
        /// </summary>
        private void Add(string key, string page, bool fuel, bool input, bool output = false)
        {
            string section = "Gameplay." + page;
            ConfigEntry<int> Capacity(string name, string what)
            {
                var entry = config.Bind(section, name, 0,
                    new ConfigDescription("Maximum " + what + ". 0 keeps the station's original capacity. Existing contents are retained when lowering this setting.",
                    new AcceptableValueRange<int>(0, 1000)));
                Synced.Add(entry);
                return entry;
            }
            Settings rule = new Settings();
            if (fuel) rule.Fuel = Capacity("FuelCapacity", "fuel units");
            if (input) rule.Input = Capacity("InputCapacity", "queued ingredients");
            if (output) rule.Output = Capacity("OutputCapacity", "stored products");
            rule.Speed = config.Bind(section, "SpeedMultiplier", 1f,
                new ConfigDescription("Production speed: 1 is original speed, 2 is twice as fast. Wind, shelter, fire and resource requirements still apply. Cooking also reaches its burn deadline sooner. Changes apply to existing stations and work in progress.",
                new AcceptableValueRange<float>(0.1f, 20f)));
            Synced.Add(rule.Speed);
            settings.Add(key, rule);
        }
        private void Changed(object sender, SettingChangedEventArgs args)
        {
            // The change is only flagged here; the reapply happens on the next Tick.
            if (Synced.Contains(args.ChangedSetting)) dirty = true;
        }
        internal void Initialize()
        {
            // Track ignores components it already holds, so this scan can overlap with the Awake
            // patch without double-applying.
            foreach (var type in Types)
                foreach (var component in UnityEngine.Object.FindObjectsByType(type, FindObjectsSortMode.None))
                    Track((Component)component);
        }
        internal void Track(Component component)
        {
            if (!component || tracked.ContainsKey(component)) return;
            string key;
            switch (component)
            {
                // Every Smelter-based station is keyed by its object name without the clone
                // suffix, for example "smelter(Clone)" becomes "smelter". Names that have no
                // config section are dropped at the lookup below.
                case Smelter smelter: key = smelter.gameObject.name.Replace("(Clone)", "").Trim(); break;
                case SapCollector _: key = "sap"; break;
                case Beehive _: key = "honey"; break;
                case Fermenter _: key = "fermenter"; break;
                // A cooking station that uses fuel gets the oven settings, and every other cooking
                // station gets the shared cooking settings.
                case CookingStation station: key = station.m_useFuel ? "oven" : "cooking"; break;
                default: return;
            }
            if (!settings.TryGetValue(key, out Settings rule)) return;
            List<Override> values = new List<Override>();
            void Add(object target, string name, Func<object, object> value)
            {
                FieldInfo field = AccessTools.Field(target.GetType(), name);
                values.Add(new Override { Target = target, Field = field, Original = field.GetValue(target), Value = value });
            }
            void Capacity(string field, ConfigEntry<int> entry)
            {
                // A value of 0 hands back the captured original, so lowering the setting to 0
                // restores the station's own capacity.
                if (entry != null) Add(component, field, original => entry.Value == 0 ? original : entry.Value);
            }
            void Speed(object target, string field)
            {
                // The time is divided by the multiplier, so a 30 s cycle becomes 15 s at 2 and 300
                // s at the minimum of 0.1.
                Add(target, field, original => (float)original / rule.Speed.Value);
            }
            if (component is Smelter)
            {
                Capacity("m_maxFuel", rule.Fuel);
                Capacity("m_maxOre", rule.Input);
                Speed(component, "m_secPerProduct");
            }
            else if (component is SapCollector)
            {
                Capacity("m_maxLevel", rule.Output);
                Speed(component, "m_secPerUnit");
            }
            else if (component is Beehive)
            {
                Capacity("m_maxHoney", rule.Output);
                Speed(component, "m_secPerUnit");
            }
            else if (component is Fermenter)
            {
                Speed(component, "m_fermentationDuration");
            }
            else if (component is CookingStation station)
            {
                Capacity("m_maxFuel", rule.Fuel);
                // Each conversion entry is its own reflection target, so every recipe's cook time
                // gets a separate override.
                foreach (var conversion in station.m_conversion) Speed(conversion, "m_cookTime");
            }
            // The component is stored before the overrides are applied, so Tick and Dispose cover
            // it from now on.
            tracked.Add(component, values);
            foreach (var value in values) value.Apply();
        }
        internal void Tick()
        {
            // Without a pending change, the full pass runs at most once every five seconds of
            // unscaled time.
            if (!dirty && Time.unscaledTime < nextPrune) return;
            nextPrune = Time.unscaledTime + 5f;
            // The entries are copied first because removing from the dictionary while iterating it
            // would throw.
            foreach (var item in tracked.ToArray())
            {
                // The Unity null check catches destroyed components. Their overrides are dropped
                // without a restore because the objects no longer exist.
                if (!item.Key) tracked.Remove(item.Key);
                else if (dirty) foreach (var value in item.Value) value.Apply();
            }
            // Clearing the flag after the loop means one change reapplies every live station
            // exactly once.
            dirty = false;
        }
        public void Dispose()
        {
            config.SettingChanged -= Changed;
            foreach (var item in tracked)
                if (item.Key) foreach (var value in item.Value) value.Restore();
            tracked.Clear();
            // Current is cleared only if it still points to this instance, so a newer instance is
            // left in place.
            if (Current == this) Current = null;
        }
    }
    [HarmonyPatch]
    internal static class StationAwakePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return StationModifiers.Types.Select(type => AccessTools.Method(type, "Awake"));
        }
        private static void Postfix(Component __instance)
        {
            // This runs after Awake, so the station's own initial field values are already set
            // when Track captures them.
            StationModifiers.Current?.Track(__instance);
        }
    }
    [HarmonyPatch(typeof(Beehive), "IncreseLevel")]
    internal static class PreserveStoredHoneyPatch
    {
        private static bool Prefix(Beehive __instance, ZNetView ___m_nview)
        {
            // When the network view is missing or invalid, the original method runs. Otherwise the
            // increase is skipped once the stored level reaches the possibly overridden
            // m_maxHoney. For example, with the maximum lowered to 5 while 8 units are stored, the
            // level is not raised, and this patch leaves the 8 units as they are.
            return !___m_nview || !___m_nview.IsValid() || ___m_nview.GetZDO().GetInt(ZDOVars.s_level) < __instance.m_maxHoney;
        }
    }
}

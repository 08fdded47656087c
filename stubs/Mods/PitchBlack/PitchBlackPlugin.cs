// Stand-in for the Pitch Black mod (tony4twentys.Pitch_Black_PEAK): darkens the level (ambient, fog, sun, sky) and lights lanterns.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Pitch_Black_PEAK
{
    public enum DarknessPreset { Vanilla, Dim, Dark, FullDark }

    [BepInPlugin(Guid, "Pitch Black", "1.0.0")]
    public class PitchBlackPlugin : BaseUnityPlugin
    {
        public const string Guid = "tony4twentys.Pitch_Black_PEAK";
        internal static PitchBlackPlugin Instance;
        float nextHolsterScan;

        void Awake()
        {
            Instance = this;
            PluginSettings.Bind(Config, OnConfigChanged);
            PluginSettings.RefreshFromConfig();
            Config.ConfigReloaded += OnConfigChanged;
            SceneManager.sceneLoaded += OnSceneLoaded;
            new Harmony(Guid).PatchAll();
            GameObject proxy = new GameObject("PitchBlackNetProxy");
            DontDestroyOnLoad(proxy);
            proxy.AddComponent<PitchBlackNetProxy>();
            proxy.AddComponent<TimeDisplayHud>();
            StartCoroutine(Run());
        }

        /// <summary>Each frame while effects apply: darkness follows the clock, every character gets a hip lantern holster.</summary>
        IEnumerator Run()
        {
            while (true)
            {
                DayNightManager manager = DayNightManager.instance;
                if (manager != null && PitchBlackRuntime.ShouldApplyModEffects())
                {
                    EnvironmentController.UpdateWeight(manager.timeOfDay);
                    EnvironmentController.ApplyForCurrentState(manager, false);
                    if (Time.unscaledTime >= nextHolsterScan)
                    {
                        nextHolsterScan = Time.unscaledTime + 0.5f;
                        foreach (Character character in FindObjectsByType<Character>(FindObjectsSortMode.None))
                            if (character != null && character.GetComponent<HipLanternHolster>() == null) character.gameObject.AddComponent<HipLanternHolster>();
                    }
                }
                yield return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            HipLanternNet.ClearRemoteState();
            EnvironmentController.ForceFullSyncRebuild();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnConfigChanged(object sender, EventArgs args)
        {
            PluginSettings.RefreshFromConfig();
            SnowMaterialFix.Apply(PluginSettings.SnowFix);
            CharacterLightHelper.ApplyConfig();
            EnvironmentController.ForceFullSyncRebuild();
        }
    }

    /// <summary>The settings in force; RefreshFromConfig copies them from the config file.</summary>
    public static class PluginSettings
    {
        public static DarknessPreset Preset = DarknessPreset.Dark;
        public static bool ShowCelestialSky = true;
        /// <summary>Scales the light left at full darkness (0 = black).</summary>
        public static float DarknessMultiplier = 1f;
        public static bool SnowFix = true, GhostVision = true, DisableCharacterLight;
        public static bool HipLanternEnabled = true, ScoutmasterHipLantern;
        public static float LanternIntensity = 6f;
        public static Color LanternColor = new Color(1f, 0.72f, 0.38f);

        static ConfigEntry<DarknessPreset> preset;
        static ConfigEntry<bool> celestial, snow, ghost, characterLight, hip, scoutmaster;
        static ConfigEntry<float> multiplier, intensity;

        internal static void Bind(ConfigFile config, EventHandler changed)
        {
            preset = config.Bind("Darkness", "Preset", DarknessPreset.Dark, "How dark the level gets (FullDark is black).");
            multiplier = config.Bind("Darkness", "Darkness multiplier", 1f, new ConfigDescription("Light left at full darkness.", new AcceptableValueRange<float>(0f, 2f)));
            celestial = config.Bind("Darkness", "Show celestial sky", true, "Keep moon and stars visible.");
            snow = config.Bind("Darkness", "Snow fix", true, "Keep snow from glowing in the dark.");
            ghost = config.Bind("Darkness", "Ghost vision", true, "Dead players see without darkness.");
            characterLight = config.Bind("Lights", "Disable character light", false, "Turn off the faint light around characters.");
            hip = config.Bind("Lights", "Hip lantern", true, "Show a stowed lantern on the belt, lit when it was lit.");
            scoutmaster = config.Bind("Lights", "Scoutmaster hip lantern", false, "Give the Scoutmaster a hip lantern too.");
            intensity = config.Bind("Lights", "Lantern intensity", 6f, new ConfigDescription("Light of lit lanterns.", new AcceptableValueRange<float>(0f, 50f)));
            preset.SettingChanged += changed; multiplier.SettingChanged += changed; intensity.SettingChanged += changed;
            foreach (ConfigEntry<bool> entry in new[] { celestial, snow, ghost, characterLight, hip, scoutmaster }) entry.SettingChanged += changed;
        }

        public static void RefreshFromConfig()
        {
            if (preset == null) return;
            Preset = preset.Value; DarknessMultiplier = multiplier.Value; ShowCelestialSky = celestial.Value; SnowFix = snow.Value;
            GhostVision = ghost.Value; DisableCharacterLight = characterLight.Value; HipLanternEnabled = hip.Value;
            ScoutmasterHipLantern = scoutmaster.Value; LanternIntensity = intensity.Value;
        }
    }

    public static class PitchBlackRuntime
    {
        /// <summary>Effects apply in a loaded level unless the preset is Vanilla.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ShouldApplyModEffects() { return PluginSettings.Preset != DarknessPreset.Vanilla && !LoadingScreenHandler.loading && DayNightManager.instance != null; }

        /// <summary>Puts back every value the mod changed.</summary>
        public static void RestoreVanillaGameplay()
        {
            EnvironmentController.Restore();
            CharacterLightHelper.Restore();
            SnowMaterialFix.Apply(false);
            Patch_Item_SetState_LanternColor.Restore();
            HipLanternNet.ClearRemoteState();
        }
    }

    /// <summary>Remembers the game's own value and writes a darkened one; a value the game writes anew becomes the new baseline.</summary>
    sealed class Darkened<T>
    {
        bool captured; T baseline, written;
        internal T Baseline => baseline;
        internal T Apply(T observed, Func<T, T> darken)
        {
            if (!captured || !EqualityComparer<T>.Default.Equals(observed, written)) baseline = observed;
            captured = true;
            return written = darken(baseline);
        }
        internal void Restore(Action<T> write) { if (captured) write(baseline); captured = false; }
    }

    /// <summary>The darkness itself: weight 0 (vanilla) to 1 (darkest), applied to ambient light, fog colour, sun and sky.</summary>
    public static class EnvironmentController
    {
        public static float Weight { get; private set; }
        static readonly Darkened<Color> ambient = new Darkened<Color>(), fogColor = new Darkened<Color>();
        static readonly Darkened<float> ambientIntensity = new Darkened<float>(), reflection = new Darkened<float>();
        static readonly Dictionary<Light, Darkened<float>> suns = new Dictionary<Light, Darkened<float>>();
        static LightVolume[] volumes = new LightVolume[0];
        static bool rebuild = true;

        /// <summary>The preset's darkness, and full darkness at night (20:00 to 6:00, one hour of dusk and dawn).</summary>
        public static void UpdateWeight(float timeOfDay)
        {
            float hour = (timeOfDay % 24f + 24f) % 24f;
            float night = hour >= 20f || hour < 6f ? 1f : hour >= 19f ? hour - 19f : hour < 7f ? 7f - hour : 0f;
            float level = PluginSettings.Preset == DarknessPreset.Dim ? 0.5f : PluginSettings.Preset == DarknessPreset.Dark ? 0.8f : PluginSettings.Preset == DarknessPreset.FullDark ? 1f : 0f;
            Weight = PluginSettings.Preset == DarknessPreset.Vanilla ? 0f : Mathf.Max(level, night);
        }

        public static void ApplyForCurrentState(DayNightManager manager, bool force)
        {
            if (manager == null || !PitchBlackRuntime.ShouldApplyModEffects()) return;
            if (force || rebuild) Rebuild();
            bool ghostSees = PluginSettings.GhostVision && Character.localCharacter != null && Character.localCharacter.data != null && Character.localCharacter.data.dead;
            float floor = (PluginSettings.Preset == DarknessPreset.FullDark ? 0f : 0.1f) * PluginSettings.DarknessMultiplier;
            float keep = ghostSees ? 1f : Mathf.Lerp(1f, floor, Weight);
            RenderSettings.ambientLight = ambient.Apply(RenderSettings.ambientLight, c => new Color(c.r * keep, c.g * keep, c.b * keep, c.a));
            RenderSettings.ambientIntensity = ambientIntensity.Apply(RenderSettings.ambientIntensity, v => v * keep);
            RenderSettings.reflectionIntensity = reflection.Apply(RenderSettings.reflectionIntensity, v => v * keep);
            RenderSettings.fogColor = fogColor.Apply(RenderSettings.fogColor, c => new Color(c.r * keep, c.g * keep, c.b * keep, c.a));
            foreach (KeyValuePair<Light, Darkened<float>> sun in suns) if (sun.Key != null) sun.Key.intensity = sun.Value.Apply(sun.Key.intensity, v => v * keep);
            // Patch_LightVolume_SetShaderVars fades what the volumes hand to the shaders.
            foreach (LightVolume volume in volumes) if (volume != null) volume.SetShaderVars();
            NightGlobals.ApplySkyBlackout(ghostSees ? 0f : Weight);
            int percent = Mathf.RoundToInt(keep * 100f);
            if (percent != told)
            {
                told = percent;
                Log.LogInfo("Darkness " + PluginSettings.Preset + ": " + percent + "% of the light kept (ambient intensity " + Number(ambientIntensity.Baseline) + " -> " + Number(RenderSettings.ambientIntensity)
                    + ", reflections " + Number(reflection.Baseline) + " -> " + Number(RenderSettings.reflectionIntensity) + ", ambient " + ambient.Baseline + " -> " + RenderSettings.ambientLight
                    + ", fog colour " + fogColor.Baseline + " -> " + RenderSettings.fogColor + ", " + suns.Count + " sun(s)).");
            }
        }

        static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Pitch Black");
        static int told = 100;
        static string Number(float value) { return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>Forgets destroyed suns, picks up new directional lights and light volumes, and applies at once.</summary>
        public static void ForceFullSyncRebuild()
        {
            rebuild = true;
            if (DayNightManager.instance != null) ApplyForCurrentState(DayNightManager.instance, true);
        }

        static void Rebuild()
        {
            rebuild = false;
            foreach (Light gone in suns.Keys.Where(l => l == null).ToArray()) suns.Remove(gone);
            foreach (Light light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (light.type == LightType.Directional && !suns.ContainsKey(light)) suns.Add(light, new Darkened<float>());
            volumes = UnityEngine.Object.FindObjectsByType<LightVolume>(FindObjectsSortMode.None);
        }

        public static void Restore()
        {
            ambient.Restore(v => RenderSettings.ambientLight = v);
            ambientIntensity.Restore(v => RenderSettings.ambientIntensity = v);
            reflection.Restore(v => RenderSettings.reflectionIntensity = v);
            fogColor.Restore(v => RenderSettings.fogColor = v);
            foreach (KeyValuePair<Light, Darkened<float>> sun in suns) if (sun.Key != null) sun.Value.Restore(v => sun.Key.intensity = v);
            suns.Clear(); rebuild = true; Weight = 0f;
            foreach (LightVolume volume in volumes) if (volume != null) volume.SetShaderVars();
            volumes = new LightVolume[0];
            NightGlobals.ApplySkyBlackout(0f);
            if (told != 100)
                Log.LogInfo("Darkness lifted: ambient intensity " + Number(RenderSettings.ambientIntensity) + ", reflections " + Number(RenderSettings.reflectionIntensity)
                    + ", ambient " + RenderSettings.ambientLight + ", fog colour " + RenderSettings.fogColor + " restored.");
            told = 100;
        }
    }

    public static class NightGlobals
    {
        /// <summary>Blacks out the sky by weight; moon and stars stay when ShowCelestialSky is on.</summary>
        public static void ApplySkyBlackout(float weight)
        {
            Shader.SetGlobalFloat("_SkyBlackout", Mathf.Clamp01(weight));
            Shader.SetGlobalFloat("_CelestialVisibility", PluginSettings.ShowCelestialSky ? 1f : 1f - Mathf.Clamp01(weight));
        }
    }

    public static class SnowMaterialFix
    {
        /// <summary>Snow shaders read this to stop glowing in the dark.</summary>
        public static void Apply(bool enabled) { Shader.SetGlobalFloat("_PitchBlackSnowFix", enabled ? 1f : 0f); }
    }

    /// <summary>Turns off the lights that characters carry on their own (not lanterns, not hip lanterns) when configured.</summary>
    public static class CharacterLightHelper
    {
        static readonly HashSet<Light> disabled = new HashSet<Light>();

        public static void ApplyConfig()
        {
            bool off = PluginSettings.DisableCharacterLight && PitchBlackRuntime.ShouldApplyModEffects();
            if (!off) { Restore(); return; }
            foreach (Character character in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
                foreach (Light light in character.GetComponentsInChildren<Light>(true))
                    if (light.enabled && light.GetComponentInParent<Lantern>() == null && !HipLanternHolster.Lights.Contains(light)) { light.enabled = false; disabled.Add(light); }
        }

        public static void Restore()
        {
            foreach (Light light in disabled) if (light != null) light.enabled = true;
            disabled.Clear();
        }
    }

    /// <summary>Shows the clock while the level is dark.</summary>
    public class TimeDisplayHud : MonoBehaviour
    {
        void OnGUI()
        {
            DayNightManager manager = DayNightManager.instance;
            if (manager == null || !PitchBlackRuntime.ShouldApplyModEffects()) return;
            int minutes = (int)(manager.timeOfDay * 60f) % 1440;
            GUI.Label(new Rect(Screen.width - 120f, 10f, 110f, 24f), "Time " + (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00"));
        }
    }
}

/*
 * Takes over an already loaded Pitch Black plugin at runtime and runs its darkness effects under
 * this adapter's own control. TakeControl removes that plugin's own Harmony patches, parks two of
 * its callbacks and its effects gate, disables two of its components, and uses reflection to check
 * that the types, fields and methods used later exist. Start pins the plugin's static settings,
 * recording their previous values, and reapplies the listed patch classes under this adapter's
 * Harmony id. It then adds postfixes for darkness, fog, lantern halos, fuel, light tuning and hip
 * lantern holsters, which sync lit state over Photon events. Stop undoes visuals, holsters and
 * patches, then writes the saved settings back in a finally block. All static patches reach state
 * through the single Instance and act only while its running flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalnoLio {
    /// <summary>
    /// Built once and handed control through TakeControl, then toggled with Start and Stop;
    /// SceneAdded restarts it while running.
    /// </summary>
    sealed class PitchBlackAdapter {
        /// <summary>
        /// Key into Chainloader.PluginInfos and the Harmony id whose patches TakeControl removes.
        /// </summary>
        internal const string Id = "tony4twentys.Pitch_Black_PEAK";
        /// <summary>
        /// Passed with the plugin assembly to PinnedDependencies.Verify during TakeControl.
        /// </summary>
        internal const string Hash = "A8AD485F0D7279E20E4C26FC2221EAFD9D3E9EB133687D6ED1A205438A80ADB8";
        /// <summary>
        /// Patch classes inside the plugin assembly. TakeControl only checks that they exist. Start
        /// applies them under this adapter's own Harmony id, so the UnpatchSelf call in Stop
        /// removes them as well.
        /// </summary>
        static readonly string[] Roots = {"Patch_LightVolume_SetShaderVars", "Patch_LightVolume_Start", "Patch_LavaPost", "Patch_MapHandler_Segment", "Patch_Item_OnStash_HipLantern", "Patch_Lantern_Snuff_HipLantern", "Patch_Lantern_LightLantern", "Patch_Item_SetState_LanternColor"};
        internal Assembly Assembly;
        /// <summary>
        /// Static Harmony patches have no adapter reference, so they read adapter state through
        /// this. TakeControl sets it and nothing here clears it, which is why the patches also test
        /// running.
        /// </summary>
        internal static PitchBlackAdapter Instance;
        BaseUnityPlugin original;
        readonly Harmony harmony = new Harmony("melreren.calnolio.pitchblack");
        /// <summary>
        /// Holds each PluginSettings static field changed by Set, paired with its value from before
        /// the change. Stop writes these back and clears the map. Because Set uses Add, setting the
        /// same name twice before Stop throws.
        /// </summary>
        readonly Dictionary<FieldInfo, object> settings = new Dictionary<FieldInfo, object>();
        /// <summary>
        /// One saved-state holder per halo renderer hidden by ClearLanternHalo. Stop uses it to
        /// restore each renderer's enabled flag.
        /// </summary>
        readonly Dictionary<ParticleSystemRenderer, ScopedVisualValue<bool>> lanternHalos = new Dictionary<ParticleSystemRenderer, ScopedVisualValue<bool>>();
        /// <summary>
        /// FogWall material slots being recolored in the caldera; rebuilt by a scan that runs at
        /// most once per second.
        /// </summary>
        readonly List<BoundarySurfacePalette> boundarySurfaces = new List<BoundarySurfacePalette>();
        /// <summary>
        /// Proximity highlights attached to EdgeWall box colliders. They share one material,
        /// created lazily and destroyed in ReleaseBoundaryHighlights.
        /// </summary>
        readonly List<BoundaryColliderHighlight> boundaryHighlights = new List<BoundaryColliderHighlight>();
        MethodInfo updateWeight, applyEnvironment;
        /// <summary>
        /// Private instance float on DayNightManager; RestoreCalderaFogColors reads it as the blend
        /// between current and next sky profile.
        /// </summary>
        FieldInfo boundaryProfileBlend;
        bool running;
        float nextBoundaryScan;
        Material boundaryHighlightMaterial;
        Texture2D boundaryHighlightTexture;
        float nextHighlightScan, nextBoundaryDiagnostic;
        /// <summary>
        /// Once set, EnsureBoundaryHighlightMaterial stops calling Shader.Find. Only Stop resets
        /// it, so a missing shader is retried only after a restart.
        /// </summary>
        bool boundaryShaderMissing;
        Type holsterType;
        /// <summary>
        /// Maps each holster component to its enabled state before this adapter forced it on.
        /// Components the adapter added are stored as false, so StopHolsters leaves them disabled.
        /// </summary>
        readonly Dictionary<MonoBehaviour, bool> holsters = new Dictionary<MonoBehaviour, bool>();
        FieldInfo hipParticle, hipLight;
        MethodInfo clearHolster, resolveLanternSlot, readSlotLit, broadcastLit, applyRemoteLit;
        float nextHolsterScan, nextHolsterBroadcast;
        LoadBalancingClient holsterClient;
        PropertyInfo lanternLit;
        /// <summary>
        /// Lanterns currently inside an Item.OnStash call. KeepStashedLantern uses this set to
        /// block SnuffLantern for them.
        /// </summary>
        readonly HashSet<Lantern> stashingLanterns = new HashSet<Lantern>();
        /// <summary>
        /// Must run before Start, because it fills the assembly and every reflection handle Start
        /// uses. guards is a separate Harmony instance, so the parking patches survive the
        /// UnpatchSelf in Stop. The Chainloader lookup throws if no plugin with Id is loaded.
        /// </summary>
        internal void TakeControl(Harmony guards) {
            Instance = this;
            original = Chainloader.PluginInfos[Id].Instance;
            Assembly = original.GetType().Assembly;
            // Removes every patch the plugin registered under its own id. This stops the plugin's
            // behaviour from running alongside the copies Start applies.
            new Harmony(Id).UnpatchSelf();
            original.StopAllCoroutines();
            // The count argument of Find picks the overload by parameter count; here that is the
            // single two-parameter OnSceneLoaded.
            guards.Patch(Find("PitchBlackPlugin", "OnSceneLoaded", 2), new HarmonyMethod(typeof(PitchBlackAdapter), nameof(ParkCallback)));
            guards.Patch(Find("PitchBlackPlugin", "OnConfigChanged", 2), new HarmonyMethod(typeof(PitchBlackAdapter), nameof(ParkCallback)));
            // From here on, the plugin's own gate answers true only while this adapter is running.
            guards.Patch(Find("PitchBlackRuntime", "ShouldApplyModEffects", 0), new HarmonyMethod(typeof(PitchBlackAdapter), nameof(EffectsGate)));
            // FindObjectsOfTypeAll also returns inactive objects, so disabled instances of the two
            // plugin components are caught too.
            foreach (MonoBehaviour component in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
                if (component != null && component.GetType().Assembly == Assembly && (component.GetType().Name == "PitchBlackNetProxy" || component.GetType().Name == "TimeDisplayHud")) {
                    component.StopAllCoroutines();
                    component.enabled = false;
                    component.gameObject.SetActive(false);
                }
            // Checks the plugin assembly against Hash. Because it runs after unpatching, a
            // mismatch throws with the plugin already detached.
            PinnedDependencies.Verify(Assembly, Hash);
            // These Find calls run only to throw early if a method is missing. The
            // ApplySkyBlackout result is discarded.
            updateWeight = Find("EnvironmentController", "UpdateWeight", 1);
            applyEnvironment = Find("EnvironmentController", "ApplyForCurrentState", 2);
            Find("NightGlobals", "ApplySkyBlackout", 1);
            boundaryProfileBlend = AccessTools.Field(typeof(DayNightManager), "profileBlend");
            // RestoreCalderaFogColors casts this field's value to float on an instance, so any
            // other shape is rejected here.
            if (boundaryProfileBlend == null || boundaryProfileBlend.IsStatic || boundaryProfileBlend.FieldType != typeof(float)) throw new MissingFieldException(nameof(DayNightManager), "profileBlend");
            // Field throws MissingFieldException, so a renamed setting fails here instead of
            // partway through Start.
            foreach (string name in new[] {"Preset", "ShowCelestialSky", "DarknessMultiplier", "SnowFix", "GhostVision", "DisableCharacterLight"}) Field(name);
            // Passing true to GetType makes a missing type throw instead of returning null.
            foreach (string name in Roots) Assembly.GetType("Pitch_Black_PEAK." + name, true);
            foreach (string name in new[] {"CharacterLightHelper", "HipLanternHolster"}) Assembly.GetType("Pitch_Black_PEAK." + name, true);
            ValidateHolsters();
        }
        /// <summary>
        /// Calls RefreshFromConfig before any Set call. The values Set records for Stop are
        /// therefore those present after that refresh, not earlier ones.
        /// </summary>
        internal void Start() {
            running = true;
            Call("PluginSettings", "RefreshFromConfig");
            // Enum.Parse throws if the plugin's preset enum has no member named FullDark.
            Set("Preset", Enum.Parse(Field("Preset").FieldType, "FullDark"));
            Set("ShowCelestialSky", false); Set("DarknessMultiplier", 0f); Set("SnowFix", true); Set("GhostVision", false);
            Set("DisableCharacterLight", true);
            Set("HipLanternEnabled", true); Set("ScoutmasterHipLantern", false);
            Set("LanternIntensity", 12f);
            // Patches from the plugin's own classes, now owned by this adapter's Harmony id.
            foreach (string name in Roots) PatchBinding.Apply(harmony, Assembly.GetType("Pitch_Black_PEAK." + name, true));
            harmony.Patch(AccessTools.Method(typeof(DayNightManager), "Update"), postfix: new HarmonyMethod(typeof(PitchBlackAdapter), nameof(RenderDarkness)));
            harmony.Patch(applyEnvironment, postfix: new HarmonyMethod(typeof(PitchBlackAdapter), nameof(RestoreCalderaFogColors)));
            harmony.Patch(AccessTools.Method(typeof(Lantern), "UpdateFuel"), prefix: new HarmonyMethod(typeof(PitchBlackAdapter), nameof(FreezeFuel)));
            // Lantern.Update receives two separate postfixes: one hides the halo and the next
            // tunes the light.
            harmony.Patch(AccessTools.Method(typeof(Lantern), "Update"), postfix: new HarmonyMethod(typeof(PitchBlackAdapter), nameof(ClearLanternHalo)));
            harmony.Patch(AccessTools.Method(typeof(Lantern), "Update"), postfix: new HarmonyMethod(typeof(PitchBlackAdapter), nameof(TuneHeldLantern)));
            harmony.Patch(Find("HipLanternHolster", "UpdateHolsterLight", 0), postfix: new HarmonyMethod(typeof(PitchBlackAdapter), nameof(TuneHipLantern)));
            harmony.Patch(AccessTools.Method(typeof(DayNightManager), "UpdateCycle"), postfix: new HarmonyMethod(typeof(PitchBlackAdapter), nameof(ClearHeightFog)));
            // Fires once for each camera each frame under the scriptable render pipeline.
            // BeforeCamera reapplies fog there and updates boundary highlights.
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
            ApplyClearFog();
            // Hides halos on lanterns already in the scene at once, instead of waiting for their
            // next Update.
            foreach (Lantern lantern in UnityEngine.Object.FindObjectsByType<Lantern>(FindObjectsSortMode.None)) ClearLanternHalo(lantern);
            Call("EnvironmentController", "ForceFullSyncRebuild");
            Call("SnowMaterialFix", "Apply", true);
            Call("CharacterLightHelper", "ApplyConfig");
            StartHolsters();
            Plugin.Instance.LoggerForAdapter("Pitch Black enabled; player hip lanterns active; native height fog preserved, lantern halo hidden; native clock unchanged; standard lantern fuel paused.");
        }
        /// <summary>
        /// A second call is a no-op thanks to the running check. Visual state is released first,
        /// then holsters and patches. The plugin's restore step and a final UpdateCycle run inside
        /// try, so the saved settings are written back even if either throws.
        /// </summary>
        internal void Stop() {
            if (!running) return;
            running = false;
            ReleaseBoundaryColors();
            ReleaseBoundaryHighlights();
            boundaryShaderMissing = false;
            RestoreLightTuning();
            // After UnpatchSelf the postfixes no longer fire, so the restores that follow cannot
            // be overwritten in the same frame.
            StopHolsters(); harmony.UnpatchSelf(); RenderPipelineManager.beginCameraRendering -= BeforeCamera;
            if (Plugin.Instance != null) Plugin.Instance.SetPitchBlackFog(false);
            foreach (var entry in lanternHalos) if (entry.Key != null) entry.Value.Restore(value => entry.Key.enabled = value);
            lanternHalos.Clear();
            try {
                Call("PitchBlackRuntime", "RestoreVanillaGameplay"); original.StopAllCoroutines();
                // Runs UpdateCycle once more with the postfixes gone, so the game recomputes its
                // environment from its own state.
                if (DayNightManager.instance != null) AccessTools.Method(typeof(DayNightManager), "UpdateCycle").Invoke(DayNightManager.instance, null);
            } finally {
                // Writes back the values Set recorded, then clears the map so the next Start can
                // call Set again without a duplicate key.
                foreach (var saved in settings) saved.Key.SetValue(null, saved.Value);
                settings.Clear();
            }
            Plugin.Instance.LoggerForAdapter("Pitch Black stopped; environment restored; standard lanterns consume fuel again.");
        }
        /// <summary>
        /// Acts only while running. Stop clears the settings map, so the Set calls in Start do not
        /// collide.
        /// </summary>
        internal void SceneAdded() { if (!running) return; Stop(); Start(); }
        /// <summary>
        /// Master client only. If any of the first three item slots is empty, the lantern goes into
        /// inventory and must land in slot 0, 1 or 2. Otherwise it is spawned as a room item near
        /// the character. Every failure throws; success returns a short description of where the
        /// lantern went.
        /// </summary>
        internal string GiveLantern(Character character) {
            if (!PhotonNetwork.IsMasterClient || character == null || character.player == null)
                throw new InvalidOperationException("Cannot grant lantern to missing player.");
            Item prefab;
            // Requires the Lantern prefab to carry item ID 42, the ID the lantern checks in this
            // class compare against.
            if (!ItemDatabase.TryGetItem("Lantern", out prefab) || prefab.itemID != 42)
                throw new InvalidOperationException("Standard Lantern prefab unavailable.");
            Player player = character.player;
            // Take(3) limits the empty-slot test to the first three slots; slots from index 3 on
            // are never considered.
            if (player.itemSlots != null && player.itemSlots.Take(3).Any(s => s != null && s.IsEmpty())) {
                ItemSlot slot;
                if (!player.AddItem(prefab.itemID, null, out slot) || slot == null || slot.itemSlotID >= 3)
                    throw new InvalidOperationException("Lantern hotbar grant rejected.");
                return "inventory slot " + slot.itemSlotID;
            }
            // Defaults to 0.15 m above the character centre. A ray starting 0.5 m above centre and
            // going 3 m down onto Terrain or Default (triggers ignored) moves the spot to 0.3 m
            // above the hit.
            Vector3 position = character.Center + Vector3.up * .15f;
            RaycastHit hit;
            if (Physics.Raycast(character.Center + Vector3.up * .5f, Vector3.down, out hit, 3f, LayerMask.GetMask("Terrain", "Default"), QueryTriggerInteraction.Ignore))
                position = hit.point + Vector3.up * .3f;
            GameObject clone = PhotonNetwork.InstantiateItemRoom(prefab.gameObject.name, position, Quaternion.identity, true);
            if (clone == null) throw new InvalidOperationException("Lantern room spawn failed.");
            Item item = clone.GetComponent<Item>();
            // The spawned object is destroyed before throwing, so no networked object stays behind
            // without an Item.
            if (item == null) { PhotonNetwork.Destroy(clone); throw new InvalidOperationException("Spawned lantern has no Item."); }
            // Passing false here, by its name, turns the spawned item from kinematic to
            // physics-driven at the chosen position.
            item.SetKinematicNetworked(false, position, Quaternion.identity);
            return "ground near actor " + Plugin.Actor(character);
        }
        FieldInfo Field(string name) {
            // Reads a static field of PluginSettings of any visibility; GetType with true throws
            // if the class itself is missing.
            FieldInfo field = Assembly.GetType("Pitch_Black_PEAK.PluginSettings", true).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (field == null) throw new MissingFieldException("Pitch Black PluginSettings", name);
            return field;
        }
        /// <summary>
        /// Records the field's current value before overwriting it. A second Set for the same field
        /// before Stop throws on Add.
        /// </summary>
        void Set(string name, object value) { FieldInfo field = Field(name); settings.Add(field, field.GetValue(null)); field.SetValue(null, value); }
        /// <summary>
        /// Returns the single method of that type with the given name and parameter count, static
        /// or instance, of any visibility. No match, or more than one overload with that count,
        /// throws MissingMethodException.
        /// </summary>
        MethodInfo Find(string type, string name, int count) {
            MethodInfo[] methods = Assembly.GetType("Pitch_Black_PEAK." + type, true).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                .Where(m => m.Name == name && m.GetParameters().Length == count).ToArray();
            if (methods.Length != 1) throw new MissingMethodException(type, name);
            return methods[0];
        }
        /// <summary>
        /// Static invocation with the parameter count taken from the arguments; for example,
        /// Call("SnowMaterialFix", "Apply", true) picks the one-parameter Apply.
        /// </summary>
        void Call(string type, string name, params object[] args) { Find(type, name, args.Length).Invoke(null, args); }
        /// <summary>
        /// A Harmony prefix returning false skips the original, so the parked plugin callbacks
        /// never run.
        /// </summary>
        static bool ParkCallback() { return false; }
        /// <summary>
        /// Always skips the original and sets its result to whether this adapter is running.
        /// </summary>
        static bool EffectsGate(ref bool __result) { __result = Instance != null && Instance.running; return false; }
        /// <summary>
        /// Returns false, skipping UpdateFuel, only while running and for items with ID 42; all
        /// other lanterns burn fuel normally.
        /// </summary>
        static bool FreezeFuel(Lantern __instance) { Item item = __instance.GetComponent<Item>(); return Instance == null || !Instance.running || item == null || item.itemID != 42; }
        void ApplyClearFog() {
            if (!running) return;
            if (Plugin.Instance != null) Plugin.Instance.SetPitchBlackFog(true);
        }
        /// <summary>
        /// Runs for every rendering camera. UpdateBoundaryHighlights filters the cameras itself.
        /// </summary>
        void BeforeCamera(ScriptableRenderContext context, Camera camera) {
            ApplyClearFog(); UpdateBoundaryHighlights(camera);
        }
        static void ClearHeightFog() { if (Instance != null) Instance.ApplyClearFog(); }
        /// <summary>
        /// Postfix on Lantern.Update that hides the light particle renderer of item-42 lanterns.
        /// Each renderer keeps one holder object across frames, so Stop restores it through the
        /// same object that applied the change.
        /// </summary>
        static void ClearLanternHalo(Lantern __instance) {
            if (Instance == null || !Instance.running || __instance == null || __instance.lightParticle == null) return;
            Item item = __instance.GetComponent<Item>();
            if (item == null || item.itemID != 42) return;
            ParticleSystemRenderer renderer = __instance.lightParticle.GetComponent<ParticleSystemRenderer>();
            if (renderer == null) return;
            ScopedVisualValue<bool> value;
            if (!Instance.lanternHalos.TryGetValue(renderer, out value)) {
                value = new ScopedVisualValue<bool>();
                Instance.lanternHalos.Add(renderer, value);
            }
            value.Apply(() => renderer.enabled, enabled => renderer.enabled = enabled, false);
        }
        /// <summary>
        /// Postfix on DayNightManager.Update. Each frame it feeds the current timeOfDay to the
        /// plugin's weight update, reapplies its environment with false as the second argument,
        /// reasserts fog and ticks holsters, which throttle themselves to every 0.5 s.
        /// </summary>
        static void RenderDarkness(DayNightManager __instance) {
            if (Instance == null || !Instance.running) return;
            Instance.updateWeight.Invoke(null, new object[] {__instance.timeOfDay});
            Instance.applyEnvironment.Invoke(null, new object[] {__instance, false});
            Instance.ApplyClearFog();
            Instance.TickHolsters();
        }
        /// <summary>
        /// Postfix on the plugin's ApplyForCurrentState; __0 is its first argument, the
        /// DayNightManager. It blends the game's three sky gradients the same way for top, mid and
        /// bottom and pushes them to the caldera FogWall surfaces. Any failed precondition releases
        /// those surfaces instead.
        /// </summary>
        static void RestoreCalderaFogColors(DayNightManager __0) {
            bool active = Instance != null && Instance.running;
            bool mapReady = MapHandler.ExistsAndInitialized;
            if (!active || LoadingScreenHandler.loading || !mapReady || __0 == null) {
                if (Instance != null) Instance.ReleaseBoundaryColors();
                return;
            }
            // The segment and biome checks sit behind mapReady, so MapHandler.Instance is never
            // touched before the map is initialised.
            if (!CalderaBoundaryRules.Active(
                active, LoadingScreenHandler.loading, mapReady,
                mapReady && MapHandler.CurrentSegmentNumber == Segment.Caldera,
                mapReady && MapHandler.Instance.GetCurrentBiome() == Biome.BiomeType.Caldera)) {
                Instance.ReleaseBoundaryColors();
                return;
            }
            DayNightProfile current = __0.currentProfile, next = __0.newProfile;
            // All six gradients must exist, because each colour below evaluates both profiles.
            if (current == null || next == null || current.skyTopGradient == null || next.skyTopGradient == null
                || current.skyMidGradient == null || next.skyMidGradient == null
                || current.skyBottomGradient == null || next.skyBottomGradient == null) {
                Instance.ReleaseBoundaryColors();
                return;
            }
            // Example: with blend 0.25 and special 0, each colour is 75% current and 25% next
            // profile gradient at the normalized time. With special 1, only the special colour
            // remains.
            float time = __0.timeOfDayNormalized, blend = (float)Instance.boundaryProfileBlend.GetValue(__0);
            float special = __0.specialDaySkyBlend;
            Color top = Color.Lerp(Color.Lerp(current.skyTopGradient.Evaluate(time), next.skyTopGradient.Evaluate(time), blend), __0.specialTopColor, special);
            Color mid = Color.Lerp(Color.Lerp(current.skyMidGradient.Evaluate(time), next.skyMidGradient.Evaluate(time), blend), __0.specialMidColor, special);
            Color bottom = Color.Lerp(Color.Lerp(current.skyBottomGradient.Evaluate(time), next.skyBottomGradient.Evaluate(time), blend), __0.specialBottomColor, special);
            Instance.ApplyBoundaryColors(top, mid, bottom);
        }
        /// <summary>
        /// Scans FogSphereOrigin children at most once per second of unscaled time. Each new
        /// renderer and slot pair that CalderaBoundaryRules accepts is added once. Every tracked
        /// surface is then either recoloured or, if its slot no longer holds a FogWall shader
        /// material, restored and dropped.
        /// </summary>
        void ApplyBoundaryColors(Color top, Color mid, Color bottom) {
            if (Time.unscaledTime >= nextBoundaryScan) {
                nextBoundaryScan = Time.unscaledTime + 1f;
                foreach (FogSphereOrigin origin in UnityEngine.Object.FindObjectsByType<FogSphereOrigin>(FindObjectsSortMode.None))
                    foreach (MeshRenderer renderer in origin.GetComponentsInChildren<MeshRenderer>(false)) {
                        Material[] materials = renderer.sharedMaterials;
                        for (int slot = 0; slot < materials.Length; slot++)
                            if (materials[slot] != null && materials[slot].shader != null
                                && CalderaBoundaryRules.Surface(origin.name, renderer.name, materials[slot].shader.name)
                                && !boundarySurfaces.Any(surface => surface.Owner == renderer && surface.Slot == slot))
                                boundarySurfaces.Add(new BoundarySurfacePalette(renderer, slot));
                    }
            }
            // Iterates over a copy because entries may be removed inside the loop.
            foreach (BoundarySurfacePalette surface in boundarySurfaces.ToArray()) {
                Material[] materials = surface.Owner == null ? null : surface.Owner.sharedMaterials;
                if (materials == null || surface.Slot >= materials.Length || materials[surface.Slot] == null || materials[surface.Slot].shader == null || materials[surface.Slot].shader.name != "FogWall") {
                    surface.Restore();
                    boundarySurfaces.Remove(surface);
                } else surface.Apply(top, mid, bottom);
            }
        }
        void ReleaseBoundaryColors() {
            foreach (BoundarySurfacePalette surface in boundarySurfaces) surface.Restore();
            // Resetting the timer makes the next ApplyBoundaryColors scan at once.
            boundarySurfaces.Clear(); nextBoundaryScan = 0f;
        }
        /// <summary>
        /// Runs before each camera renders. It acts only for game cameras, and only for Camera.main
        /// when one exists, so scene or secondary cameras do not move highlights. Wall discovery
        /// runs at most once per second, highlight updates run for every accepted camera, and a
        /// diagnostic line is logged every 15 s.
        /// </summary>
        void UpdateBoundaryHighlights(Camera camera) {
            if (!CalderaBoundaryRules.Active(
                running, LoadingScreenHandler.loading, MapHandler.ExistsAndInitialized,
                MapHandler.ExistsAndInitialized && MapHandler.CurrentSegmentNumber == Segment.Caldera,
                MapHandler.ExistsAndInitialized && MapHandler.Instance.GetCurrentBiome() == Biome.BiomeType.Caldera)) {
                ReleaseBoundaryHighlights(); return;
            }
            if (camera == null || camera.cameraType != CameraType.Game
                || (Camera.main != null && camera != Camera.main)) return;
            if (Time.unscaledTime >= nextHighlightScan) {
                nextHighlightScan = Time.unscaledTime + 1f;
                // The leading slash limits the search to a root object named Misc with a child
                // EdgeWalls.
                GameObject root = GameObject.Find("/Misc/EdgeWalls");
                int before = boundaryHighlights.Count;
                if (root != null)
                    foreach (BoxCollider wall in root.GetComponentsInChildren<BoxCollider>(true)) {
                        // GetComponentsInChildren(true) also returns inactive and deeper
                        // colliders; the parent check keeps only direct children of EdgeWalls.
                        if (wall.transform.parent == root.transform && BoundaryProximityRules.Wall(root.name, wall.name) && !wall.isTrigger
                            && !boundaryHighlights.Any(highlight => highlight.Owner == wall) && EnsureBoundaryHighlightMaterial())
                            boundaryHighlights.Add(new BoundaryColliderHighlight(wall, boundaryHighlightMaterial));
                    }
                // Logs only when the list goes from empty to non-empty, not on every rescan.
                if (before == 0 && boundaryHighlights.Count > 0)
                    Plugin.Instance.LoggerForAdapter("Caldera boundary proximity highlights attached to " + boundaryHighlights.Count + " native EdgeWall colliders (10 m, visual only).");
            }
            foreach (BoundaryColliderHighlight highlight in boundaryHighlights.ToArray()) {
                // Highlights whose collider was destroyed are disposed and dropped; the others are
                // updated from the camera position.
                if (highlight.Owner == null) { highlight.Dispose(); boundaryHighlights.Remove(highlight); }
                else highlight.Update(camera.transform.position);
            }
            if (Time.unscaledTime >= nextBoundaryDiagnostic && boundaryHighlights.Count > 0) {
                nextBoundaryDiagnostic = Time.unscaledTime + 15f;
                foreach (BoundaryColliderHighlight highlight in boundaryHighlights)
                    Plugin.Instance.LoggerForAdapter("Boundary proximity: " + highlight.Diagnostic(camera));
            }
        }
        /// <summary>
        /// Builds the shared highlight material on first use. A missing or unsupported shader is
        /// remembered in boundaryShaderMissing so the lookup and log are not repeated.
        /// </summary>
        bool EnsureBoundaryHighlightMaterial() {
            if (boundaryHighlightMaterial != null) return true;
            if (boundaryShaderMissing) return false;
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null || !shader.isSupported) {
                boundaryShaderMissing = true;
                Plugin.Instance.LoggerForAdapter("Boundary highlight unavailable: native URP particle shader is missing/unsupported.");
                return false;
            }
            boundaryHighlightTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            boundaryHighlightTexture.name = "CalnoLio boundary grid";
            boundaryHighlightTexture.hideFlags = HideFlags.HideAndDontSave; boundaryHighlightTexture.wrapMode = TextureWrapMode.Repeat;
            boundaryHighlightTexture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[64 * 64];
            // 64×64 white texture with a 2-pixel border at alpha 0.85 and an interior at 0.12.
            // With repeat wrapping, tiling it draws a grid.
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
                bool border = x < 2 || y < 2 || x >= 62 || y >= 62;
                pixels[y * 64 + x] = new Color(1f, 1f, 1f, border ? .85f : .12f);
            }
            // Apply(false, true) uploads without mipmaps and drops the CPU-side copy, so the
            // pixels cannot be read back afterwards.
            boundaryHighlightTexture.SetPixels(pixels); boundaryHighlightTexture.Apply(false, true);
            boundaryHighlightMaterial = new Material(shader);
            boundaryHighlightMaterial.name = "CalnoLio boundary unlit";
            boundaryHighlightMaterial.hideFlags = HideFlags.HideAndDontSave;
            boundaryHighlightMaterial.SetTexture("_BaseMap", boundaryHighlightTexture);
            boundaryHighlightMaterial.SetColor("_BaseColor", Color.white);
            // Surface 1 selects transparent in URP materials. Blend values follow Unity's
            // BlendMode enum: colour uses SrcAlpha and OneMinusSrcAlpha, and alpha uses One and
            // OneMinusSrcAlpha.
            boundaryHighlightMaterial.SetFloat("_Surface", 1f); boundaryHighlightMaterial.SetFloat("_Blend", 0f);
            boundaryHighlightMaterial.SetFloat("_SrcBlend", 5f); boundaryHighlightMaterial.SetFloat("_DstBlend", 10f);
            boundaryHighlightMaterial.SetFloat("_SrcBlendAlpha", 1f); boundaryHighlightMaterial.SetFloat("_DstBlendAlpha", 10f);
            // Culling off draws both faces; ZWrite off keeps the grid from hiding objects behind
            // it.
            boundaryHighlightMaterial.SetFloat("_Cull", 0f); boundaryHighlightMaterial.SetFloat("_ZWrite", 0f);
            boundaryHighlightMaterial.SetOverrideTag("RenderType", "Transparent");
            boundaryHighlightMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Queue 3500 draws after the default Transparent queue of 3000.
            boundaryHighlightMaterial.renderQueue = 3500;
            return true;
        }
        /// <summary>
        /// Disposes every highlight before destroying the shared material and texture, then resets
        /// both timers so a later activation rescans at once.
        /// </summary>
        void ReleaseBoundaryHighlights() {
            foreach (BoundaryColliderHighlight highlight in boundaryHighlights) highlight.Dispose();
            boundaryHighlights.Clear(); nextHighlightScan = 0f; nextBoundaryDiagnostic = 0f;
            if (boundaryHighlightMaterial != null) UnityEngine.Object.Destroy(boundaryHighlightMaterial);
            if (boundaryHighlightTexture != null) UnityEngine.Object.Destroy(boundaryHighlightTexture);
            boundaryHighlightMaterial = null;
            boundaryHighlightTexture = null;
        }

        /// <summary>
        /// Transpiler for BuildVisualFromPrefab. It rewrites a copy of the body so its one call to
        /// Object.Instantiate&lt;GameObject&gt;(GameObject) goes to CreateHolsterClone instead.
        /// Both take and return a GameObject, so the stack stays the same. Zero or several matching
        /// calls throw, and the patch is not applied.
        /// </summary>
        internal static IEnumerable<CodeInstruction> SafeHolsterFactory(IEnumerable<CodeInstruction> instructions) {
            // The CodeInstruction copy constructor keeps opcode, operand, labels and blocks, so
            // branch targets stay valid.
            List<CodeInstruction> copy = instructions.Select(code => new CodeInstruction(code)).ToList();
            int sites = 0;
            foreach (CodeInstruction instruction in copy) {
                MethodInfo method = instruction.operand as MethodInfo;
                if (instruction.opcode == OpCodes.Call && method != null &&
                    method.DeclaringType == typeof(UnityEngine.Object) && method.Name == "Instantiate" &&
                    method.IsGenericMethod && method.GetGenericArguments().Length == 1 &&
                    method.GetGenericArguments()[0] == typeof(GameObject) && method.GetParameters().Length == 1) {
                    instruction.operand = typeof(PitchBlackAdapter).GetMethod(
                        "CreateHolsterClone", BindingFlags.Static | BindingFlags.NonPublic);
                    sites++;
                }
            }
            if (sites != 1) throw new InvalidOperationException("Unexpected Pitch Black belt clone factory; refusing unsafe clone activation.");
            return copy;
        }

        /// <summary>
        /// Instantiates under an inactive holder so the clone's components do not wake during
        /// creation. The clone is then deactivated itself, its item actions and physics syncers are
        /// destroyed at once, and it is detached and returned still inactive. The holder is
        /// destroyed in every case; on failure the partial clone is destroyed and the exception
        /// rethrown.
        /// </summary>
        internal static GameObject CreateHolsterClone(GameObject prefab) {
            GameObject holder = new GameObject("CalnoLio_InactiveBeltClone");
            holder.SetActive(false);
            GameObject clone = null;
            try {
                clone = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
                clone.SetActive(false);
                foreach (ItemActionBase behaviour in clone.GetComponentsInChildren<ItemActionBase>(true))
                    UnityEngine.Object.DestroyImmediate(behaviour);
                foreach (ItemPhysicsSyncer syncer in clone.GetComponentsInChildren<ItemPhysicsSyncer>(true))
                    UnityEngine.Object.DestroyImmediate(syncer);
                // Passing false makes the local transform values become world values, since the
                // holder is discarded.
                clone.transform.SetParent(null, false);
                return clone;
            } catch {
                if (clone != null) UnityEngine.Object.Destroy(clone);
                throw;
            } finally {
                UnityEngine.Object.Destroy(holder);
            }
        }

        /// <summary>
        /// Runs from TakeControl so that missing holster members fail before Start. It caches the
        /// handles used by TickHolsters, OnHipEvent and the lantern patches, and looks up the rest
        /// only to check that they exist.
        /// </summary>
        void ValidateHolsters() {
            Field("HipLanternEnabled"); Field("ScoutmasterHipLantern");
            holsterType = Assembly.GetType("Pitch_Black_PEAK.HipLanternHolster", true);
            hipParticle = AccessTools.Field(holsterType, "_hipLightParticle");
            hipLight = AccessTools.Field(holsterType, "_hipLight");
            if (hipLight == null || hipLight.FieldType != typeof(Light)) throw new MissingFieldException(holsterType.FullName, "_hipLight");
            if (hipParticle == null || hipParticle.FieldType != typeof(ParticleSystem)) throw new MissingFieldException(holsterType.FullName, "_hipLightParticle");
            clearHolster = Find("HipLanternHolster", "ClearVisual", 0);
            resolveLanternSlot = Find("HipLanternInventory", "ResolveLanternSlot", 1);
            readSlotLit = Find("HipLanternInventory", "ReadSlotLit", 1);
            broadcastLit = Find("HipLanternNet", "BroadcastLit", 2);
            applyRemoteLit = Find("HipLanternNet", "ApplyRemoteLit", 2);
            Find("HipLanternNet", "ClearRemoteState", 0);
            Find("HipLanternHolster", "ApplyLitColor", 2);
            Find("HipLanternHolster", "BuildVisualFromPrefab", 1);
        }
        /// <summary>
        /// BindLanternState must succeed before any holster exists. The stored networking client is
        /// the one StopHolsters unsubscribes from, even if PhotonNetwork.NetworkingClient changes
        /// meanwhile. The timers are zeroed so the closing TickHolsters scans and broadcasts at
        /// once.
        /// </summary>
        void StartHolsters() {
            BindLanternState();
            harmony.Patch(Find("HipLanternHolster", "BuildVisualFromPrefab", 1), transpiler: new HarmonyMethod(typeof(PitchBlackAdapter), nameof(SafeHolsterFactory)));
            Call("HipLanternNet", "ClearRemoteState");
            harmony.Patch(Find("HipLanternHolster", "ApplyLitColor", 2), postfix: new HarmonyMethod(typeof(PitchBlackAdapter), nameof(ClearHipHalo)));
            holsterClient = PhotonNetwork.NetworkingClient;
            if (holsterClient != null) holsterClient.EventReceived += OnHipEvent;
            nextHolsterScan = nextHolsterBroadcast = 0f;
            TickHolsters();
        }
        /// <summary>
        /// Clears each holster's visual, stops its coroutines and restores its recorded enabled
        /// flag. Components the adapter added end disabled rather than destroyed.
        /// </summary>
        void StopHolsters() {
            stashingLanterns.Clear();
            if (holsterClient != null) holsterClient.EventReceived -= OnHipEvent;
            holsterClient = null;
            foreach (KeyValuePair<MonoBehaviour, bool> holster in holsters) {
                if (holster.Key != null) {
                    clearHolster.Invoke(holster.Key, null);
                    holster.Key.StopAllCoroutines();
                    holster.Key.enabled = holster.Value;
                }
            }
            holsters.Clear(); Call("HipLanternNet", "ClearRemoteState");
        }
        /// <summary>
        /// Scans every 0.5 s and broadcasts every 2 s of unscaled time. For example, a scan at 10.0
        /// also broadcasts, scans at 10.5 to 11.5 do not, and the scan at 12.0 broadcasts again.
        /// Every Character with a player gets an enabled holster; locally owned ones send the lit
        /// state of their resolved lantern slot.
        /// </summary>
        void TickHolsters() {
            if (!running || Time.unscaledTime < nextHolsterScan) return;
            nextHolsterScan = Time.unscaledTime + .5f;
            bool broadcast = Time.unscaledTime >= nextHolsterBroadcast;
            if (broadcast) nextHolsterBroadcast = Time.unscaledTime + 2f;
            foreach (Character character in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None)) {
                if (character == null || character.player == null) continue;
                MonoBehaviour holster = character.GetComponent(holsterType) as MonoBehaviour;
                if (holster == null) {
                    holster = character.gameObject.AddComponent(holsterType) as MonoBehaviour;
                    if (holster == null) throw new InvalidOperationException("Hip lantern component unavailable.");
                    holsters.Add(holster, false);
                } else if (!holsters.ContainsKey(holster)) {
                    holsters.Add(holster, holster.enabled);
                }
                // Re-enabled on every scan, so a holster disabled elsewhere is switched back on
                // within 0.5 s.
                holster.enabled = true;
                if (broadcast && character.photonView != null && character.photonView.IsMine) {
                    ItemSlot slot = resolveLanternSlot.Invoke(null, new object[] {character}) as ItemSlot;
                    if (slot != null) {
                        bool lit = (bool)readSlotLit.Invoke(null, new object[] {slot});
                        broadcastLit.Invoke(null, new object[] {character, lit});
                    }
                }
            }
        }
        /// <summary>
        /// HipLanternMessage.TryRead rejects events with another code or payload shape. The remote
        /// lit state is applied only if the view exists, is owned by the sending actor and carries
        /// a Character. A client can therefore change only its own character's hip lantern.
        /// </summary>
        void OnHipEvent(EventData data) {
            if (!running || data == null) return;
            int view;
            bool lit;
            if (!HipLanternMessage.TryRead(data.Code, data.CustomData, out view, out lit)) return;
            PhotonView photon = PhotonView.Find(view);
            if (photon == null || photon.OwnerActorNr != data.Sender || photon.GetComponent<Character>() == null) return;
            applyRemoteLit.Invoke(null, new object[] {view, lit});
        }
        /// <summary>
        /// Postfix on the plugin's ApplyLitColor that hides the hip particle's renderer each time
        /// the colour is applied.
        /// </summary>
        static void ClearHipHalo(object __instance) {
            if (Instance == null || !Instance.running || __instance == null) return;
            ParticleSystem particle = Instance.hipParticle.GetValue(__instance) as ParticleSystem;
            if (particle == null) return;
            ParticleSystemRenderer renderer = particle.GetComponent<ParticleSystemRenderer>();
            if (renderer != null) renderer.enabled = false;
        }
        /// <summary>
        /// Checks Lantern.lit and the inventory helpers before patching. Exact slot matching
        /// replaces the plugin's holster-state copy, and the plugin's LightLantern postfix is
        /// skipped while running. Stash, snuff and light hooks are also added.
        /// </summary>
        void BindLanternState() {
            lanternLit = AccessTools.Property(typeof(Lantern), "lit");
            if (lanternLit == null || lanternLit.PropertyType != typeof(bool)) throw new MissingMemberException("Lantern.lit");
            Find("HipLanternInventory", "CopyColor", 2);
            Find("HipLanternInventory", "CopyFuel", 2);
            Find("HipLanternInventory", "SetSlotLit", 2);
            harmony.Patch(Find("HipLanternInventory", "PreserveHolsterState", 2), prefix: new HarmonyMethod(typeof(PitchBlackAdapter), nameof(PreserveExactLantern)));
            harmony.Patch(Find("Patch_Lantern_LightLantern", "Postfix", 2), prefix: new HarmonyMethod(typeof(PitchBlackAdapter), nameof(SkipAmbiguousLanternSync)));
            // The OnStash prefix runs first among prefixes. The finalizer runs even when OnStash
            // throws, so a lantern cannot stay in stashingLanterns.
            harmony.Patch(AccessTools.Method(typeof(Item), "OnStash"), prefix: new HarmonyMethod(typeof(PitchBlackAdapter), nameof(BeginLanternStash)) { priority = Priority.First }, finalizer: new HarmonyMethod(typeof(PitchBlackAdapter), nameof(EndLanternStash)));
            harmony.Patch(AccessTools.Method(typeof(Lantern), "SnuffLantern"), prefix: new HarmonyMethod(typeof(PitchBlackAdapter), nameof(KeepStashedLantern)));
            harmony.Patch(AccessTools.Method(typeof(Lantern), "LightLantern"), postfix: new HarmonyMethod(typeof(PitchBlackAdapter), nameof(LogLanternState)));
        }
        /// <summary>
        /// Finds the slot holding this exact lantern by matching item data guid: item slots first,
        /// then tempFullSlot. A non-42 item, missing data or an empty guid gives null.
        /// </summary>
        static ItemSlot ExactLanternSlot(Character owner, Item item) {
            if (owner == null || owner.player == null || item == null || item.itemID != 42 || item.data == null) return null;
            Guid guid = item.data.guid;
            if (guid == Guid.Empty) return null;
            if (owner.player.itemSlots != null)
                foreach (ItemSlot slot in owner.player.itemSlots)
                    if (slot != null && !slot.IsEmpty() && slot.data != null && slot.data.guid == guid) return slot;
            ItemSlot full = owner.player.tempFullSlot;
            return full != null && !full.IsEmpty() && full.data != null && full.data.guid == guid ? full : null;
        }
        /// <summary>
        /// Replaces PreserveHolsterState while running, always returning false so the plugin's
        /// version never runs then. Lit state, colour and fuel are copied only when a slot with the
        /// same guid exists. The broadcast is sent only for the local player's own character.
        /// </summary>
        static bool PreserveExactLantern(Item __0, Character __1) {
            if (Instance == null || !Instance.running) return true;
            ItemSlot slot = ExactLanternSlot(__1, __0);
            Lantern lantern = __0 == null ? null : __0.GetComponent<Lantern>();
            if (slot != null && lantern != null) {
                bool lit = (bool)Instance.lanternLit.GetValue(lantern, null);
                Instance.Call("HipLanternInventory", "SetSlotLit", slot, lit);
                Instance.Call("HipLanternInventory", "CopyColor", __0.data, slot.data);
                Instance.Call("HipLanternInventory", "CopyFuel", __0.data, slot.data);
                if (__1.photonView != null && __1.photonView.IsMine) Instance.broadcastLit.Invoke(null, new object[] {__1, lit});
            }
            return false;
        }
        static bool SkipAmbiguousLanternSync() { return Instance == null || !Instance.running; }
        /// <summary>
        /// Reached only from LogLanternState, after its Instance and running checks.
        /// </summary>
        static void SyncExactLantern(Item item, bool lit) {
            Character owner = item.holderCharacter;
            ItemSlot slot = ExactLanternSlot(owner, item);
            if (slot != null) {
                Instance.Call("HipLanternInventory", "SetSlotLit", slot, lit);
                Instance.broadcastLit.Invoke(null, new object[] {owner, lit});
            }
        }
        /// <summary>
        /// __state carries the lantern to the finalizer only when this call added it. A nested
        /// OnStash on the same lantern gets null, so its finalizer does not remove the entry the
        /// outer call still needs.
        /// </summary>
        static void BeginLanternStash(Item __instance, out Lantern __state) {
            __state = null;
            if (Instance == null || !Instance.running || __instance == null || __instance.itemID != 42) return;
            Lantern lantern = __instance.GetComponent<Lantern>();
            if (lantern != null && Instance.stashingLanterns.Add(lantern)) __state = lantern;
        }
        static void EndLanternStash(Lantern __state) {
            if (Instance != null && __state != null) Instance.stashingLanterns.Remove(__state);
        }
        /// <summary>
        /// Returning false skips SnuffLantern, keeping the lantern lit while its stash is in
        /// progress.
        /// </summary>
        static bool KeepStashedLantern(Lantern __instance) {
            return Instance == null || !Instance.running || !Instance.stashingLanterns.Contains(__instance);
        }
        /// <summary>
        /// Postfix on Lantern.LightLantern; __0 is its first argument, used as the new lit state.
        /// Only locally owned item-42 lanterns sync to their exact slot and are logged.
        /// </summary>
        static void LogLanternState(Lantern __instance, bool __0) {
            if (Instance == null || !Instance.running || __instance == null) return;
            Item item = __instance.GetComponent<Item>();
            if (item == null || item.itemID != 42 || item.photonView == null || !item.photonView.IsMine) return;
            SyncExactLantern(item, __0);
            Plugin.Instance.LoggerForAdapter("Lantern state actor=" + Plugin.Actor(item.holderCharacter) + " guid=" + Plugin.GuidOf(item.data) + " lit=" + __0 + " state=" + item.itemState + " stashing=" + Instance.stashingLanterns.Contains(__instance));
        }
        readonly Dictionary<Light, LightSnapshot> tunedLights = new Dictionary<Light, LightSnapshot>();
        sealed class LightSnapshot {
            public readonly ScopedVisualValue<float> Range = new ScopedVisualValue<float>();
            public float NativeIntensity;
        }
        /// <summary>
        /// Range goes through a per-light holder targeting LanternRange. Intensity records whatever
        /// the light holds now as NativeIntensity, then multiplies it. For example, 2 with
        /// LanternPower 3 becomes 6. RestoreLightTuning writes back the last recorded value.
        /// </summary>
        void TuneLight(Light light) {
            if (!running || light == null || Plugin.Instance == null) return;
            LightSnapshot snapshot;
            if (!tunedLights.TryGetValue(light, out snapshot)) {
                snapshot = new LightSnapshot();
                tunedLights.Add(light, snapshot);
            }
            snapshot.Range.Apply(() => light.range, value => light.range = value, Plugin.Instance.Options.LanternRange);
            snapshot.NativeIntensity = light.intensity;
            light.intensity = snapshot.NativeIntensity * Plugin.Instance.Options.LanternPower;
        }
        /// <summary>
        /// Tunes only inside a Photon room and only item-42 lanterns. It skips lanterns that are
        /// active by default while their rigidbody is kinematic.
        /// </summary>
        static void TuneHeldLantern(Lantern __instance) {
            if (Instance == null || !Instance.running || __instance == null) return;
            Item item = __instance.GetComponent<Item>();
            if (!PhotonNetwork.InRoom || item == null || item.itemID != 42
                || (__instance.activeByDefault && item.rig != null && item.rig.isKinematic)) return;
            Instance.TuneLight(__instance.lanternLight);
        }
        /// <summary>
        /// Postfix on UpdateHolsterLight; tunes the hip light only while that light is enabled.
        /// </summary>
        static void TuneHipLantern(object __instance) {
            if (Instance == null || !Instance.running || __instance == null) return;
            Light light = Instance.hipLight.GetValue(__instance) as Light;
            if (light != null && light.enabled) Instance.TuneLight(light);
        }
        /// <summary>
        /// Destroyed lights are skipped. The map is cleared so the next Start snapshots fresh
        /// lights.
        /// </summary>
        void RestoreLightTuning() {
            foreach (KeyValuePair<Light, LightSnapshot> entry in tunedLights)
                if (entry.Key != null) {
                    entry.Value.Range.Restore(value => entry.Key.range = value);
                    entry.Key.intensity = entry.Value.NativeIntensity;
                }
            tunedLights.Clear();
        }
    }
}

// Stand-in for the AfflictionTargeter mod: applies the selected affliction mode to the character the player looks at.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace AfflictionTargeter
{
    /// <summary>What ApplyToCharacter does; status modes carry the game's status name.</summary>
    public enum TargetMode { PetrifyInstant, Injury, Poison, Cold }

    [BepInPlugin("melreren.AfflictionTargeter", "Affliction Targeter", "1.0.0")]
    public class AfflictionTargeterPlugin : BaseUnityPlugin
    {
        private ConfigEntry<TargetMode> mode;
        private ConfigEntry<float> percent;
        private ConfigEntry<KeyCode> applyKey;

        private void Awake()
        {
            mode = Config.Bind("General", "Mode", TargetMode.PetrifyInstant, "Affliction applied to the targeted character.");
            percent = Config.Bind("General", "StatusPercent", 25f, new ConfigDescription("Percent added by status modes.", new AcceptableValueRange<float>(1f, 100f)));
            applyKey = Config.Bind("General", "ApplyKey", KeyCode.F8, "Applies the mode to the character in front of the camera.");
            Logger.LogInfo("Affliction Targeter ready; mode=" + mode.Value + " key=" + applyKey.Value);
        }

        private void Update()
        {
            if (applyKey.Value == KeyCode.None || !Input.GetKeyDown(applyKey.Value)) return;
            Character target = LookedCharacter();
            if (target == null) { Logger.LogInfo("Affliction Targeter: no character in front of the camera."); return; }
            ApplyToCharacter(target);
        }

        /// <summary>The living character (not the local one) closest to the camera's forward line, within 40 m and 15 degrees.</summary>
        private static Character LookedCharacter()
        {
            Transform eye = MainCamera.instance != null ? MainCamera.instance.transform : Camera.main != null ? Camera.main.transform : null;
            if (eye == null) return null;
            Character best = null; float bestAngle = 15f;
            foreach (Character c in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
            {
                if (c == Character.localCharacter || c.data == null || c.data.dead) continue;
                Vector3 to = c.Center - eye.position;
                if (to.magnitude > 40f) continue;
                float angle = Vector3.Angle(eye.forward, to);
                if (angle < bestAngle) { bestAngle = angle; best = c; }
            }
            return best;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyToCharacter(Character target)
        {
            if (target == null || target.data == null || target.data.dead || target.refs == null || target.refs.afflictions == null) return;
            TargetMode selected = mode.Value;
            if (selected == TargetMode.PetrifyInstant)
            {
                target.refs.afflictions.photonView.RPC("RPC_PetrifyInstantly", RpcTarget.All);
                Logger.LogInfo("Affliction Targeter: petrified " + target.characterName);
                return;
            }
            if (!Enum.TryParse(selected.ToString(), out CharacterAfflictions.STATUSTYPE status)) { Logger.LogWarning("Affliction Targeter: unknown status " + selected); return; }
            var change = new float[target.refs.afflictions.currentStatuses.Length];
            if ((int)status < 0 || (int)status >= change.Length) return;
            change[(int)status] = percent.Value / 100f;
            target.photonView.RPC("RPC_ApplyStatusesFromFloatArray", RpcTarget.All, change);
            Logger.LogInfo("Affliction Targeter: " + selected + " +" + percent.Value + "% on " + target.characterName);
        }
    }
}

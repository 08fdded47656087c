/*
 * When the plugin with the given id is loaded, reads its private "mode" field by reflection and
 * prefixes its ApplyToCharacter. The prefix blocks non-host clients and diverts the
 * "PetrifyInstant" option to RequestPetrify. Returns quietly if that plugin is absent, but throws
 * if it is present without the expected field or property.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace CalnoLio {
    internal static class TargeterCompatibility {
        static FieldInfo modeField;
        static PropertyInfo valueProperty;
        internal static void Install(Harmony guards) {
            BepInEx.PluginInfo target;
            if (!Chainloader.PluginInfos.TryGetValue("melreren.AfflictionTargeter", out target) || target.Instance == null) return;
            var type = target.Instance.GetType();
            modeField = type.GetField("mode", BindingFlags.NonPublic | BindingFlags.Instance);
            if (modeField == null) throw new MissingFieldException(type.FullName, "mode");
            valueProperty = modeField.FieldType.GetProperty("Value");
            if (valueProperty == null) throw new MissingMemberException(modeField.FieldType.FullName, "Value");
            guards.Patch(MethodLookup.Require(type, "ApplyToCharacter", 1, false),
                prefix: new HarmonyMethod(typeof(TargeterCompatibility), nameof(Apply)));
        }
        /// <summary>
        /// Returning false skips the targeter's own method.
        /// </summary>
        static bool Apply(object __instance, Character __0) {
            var plugin = Plugin.Instance; if (plugin == null) return true;
            if (!Photon.Pun.PhotonNetwork.InRoom || !Photon.Pun.PhotonNetwork.IsMasterClient) {
                plugin.LoggerForAdapter("Affliction Targeter: only the current host can issue character commands."); return false;
            }
            var option = modeField.GetValue(__instance);
            // Compares the option's Value by its string form.
            if (option == null || !string.Equals(valueProperty.GetValue(option, null).ToString(), "PetrifyInstant")) return true;
            plugin.RequestPetrify(__0); return false;
        }
    }
}

/*
 * Finds Interaction.CancelHeldInteract once by reflection, including non-public members. Validate
 * throws when the method is missing or does not return void. ClearHeldInteract uses it to cancel
 * the current held interaction.
 */
using System;
using System.Reflection;

namespace CalnoLio
{
    internal static class GhostInteractionCompatibility
    {
        static readonly MethodInfo cancel = typeof(Interaction).GetMethod(
            "CancelHeldInteract", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, new[] { typeof(IInteractibleConstant) }, null);

        internal static void Validate()
        {
            if (cancel == null || cancel.ReturnType != typeof(void)) throw new MissingMethodException(
                typeof(Interaction).FullName, "CancelHeldInteract(IInteractibleConstant)");
        }

        internal static void ClearHeldInteract(Interaction interaction, bool interactPressed)
        {
            // Nothing is cancelled while interact is pressed. Otherwise the interaction is marked
            // ready before cancelling.
            if (interactPressed) return;
            interaction.readyToInteract = true;
            cancel.Invoke(interaction, new object[] { interaction.currentHeldInteractible });
        }
    }
}

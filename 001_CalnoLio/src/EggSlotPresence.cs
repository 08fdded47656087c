namespace CalnoLio
{
    // A slot holds an egg when its item data carries the egg's guid.
    internal static class EggSlotPresence
    {
        /// <summary>
        /// Null or empty slots, and a null or empty guid, never match.
        /// </summary>
        internal static bool Contains(ItemSlot slot, string guid)
        {
            return slot != null && !slot.IsEmpty() && !string.IsNullOrEmpty(guid) &&
                Plugin.GuidOf(slot.data) == guid;
        }
    }
}

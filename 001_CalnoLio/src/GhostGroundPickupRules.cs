namespace CalnoLio
{
    // Ground pickups remain excluded by default; only the listed objects are
    // allowed.
    internal static class GhostGroundPickupRules
    {
        internal static bool ExtraAllowed(string name)
        {
            // Checked before the null test, so that rule alone decides a null name.
            if (GhostThrowRules.IsBananaPeel(name)) return true;
            if (name == null) return false;
            if (name.EndsWith("(Clone)", System.StringComparison.Ordinal))
                name = name.Substring(0, name.Length - 7).TrimEnd();
            return name == "Sunscreen";
        }
    }
}

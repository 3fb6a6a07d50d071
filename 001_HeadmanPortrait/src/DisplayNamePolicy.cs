namespace HeadmanPortrait
{
    using System;

    internal static class DisplayNamePolicy
    {
        internal const string Target = "Ralterel";
        // Exactly backup values 'Headman'; invariant ordinal, never culture-aware.
        internal static bool Original(string value) { return string.Equals(value, "Headman", StringComparison.Ordinal); }
        /// <summary>
        /// Accepts the bare prefab name or either clone suffix Unity adds to instantiated copies,
        /// e.g. "X(Clone)" or "X (Clone)".
        /// </summary>
        internal static bool SamePrefab(string instanceName, string prefabName) { return instanceName == prefabName || instanceName == prefabName + "(Clone)" || instanceName == prefabName + " (Clone)"; }
        // Restore only the active value this plugin wrote. Preserve third-party
        // values even if the stock prefab and running actor briefly differ.
        internal static bool Owns(string currentName, object currentLocalized, bool actor) { return currentName == Target && (!actor || currentLocalized == null); }
    }
}

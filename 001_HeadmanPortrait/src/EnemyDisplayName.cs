/*
 * Swaps the enemy display name "Headman" for "Ralterel" on EnemyParent components through
 * reflection, and puts the saved values back later. Apply resolves the name and localized fields,
 * drops bindings whose component is gone, then binds asset parents (no valid scene) before scene
 * actors, so an actor already showing Ralterel can borrow the original name from a matching prefab
 * binding. The bindings map, keyed by instance ID, is the shared state: Bind records the original
 * values before writing, and RestoreAll writes them back only where the current values still match
 * what was written, then empties the map. Bindings exist only after a successful Resolve, which
 * RestoreAll relies on when it uses the cached fields.
 */
namespace HeadmanPortrait
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using UnityEngine;
    using Object = UnityEngine.Object;

    internal sealed class EnemyDisplayName
    {
        /// <summary>
        /// Saved state for one renamed component: the values to restore, the object name at bind
        /// time (used to match actors to prefabs) and whether it is a live scene actor.
        /// </summary>
        private sealed class Binding
        {
            internal Component Parent;
            internal string OriginalName;
            internal string TechnicalName;
            internal object OriginalLocalized;
            internal bool Actor;
        }

        /// <summary>
        /// Keyed by GetInstanceID of the parent component; entries whose component was destroyed
        /// are purged at the start of each Apply.
        /// </summary>
        private readonly Dictionary<int, Binding> bindings = new Dictionary<int, Binding>();
        /// <summary>
        /// Set only once all three members resolve, so a non-null parentType also marks the cached
        /// fields as usable.
        /// </summary>
        private Type parentType;
        private FieldInfo nameField;
        private FieldInfo localizedField;

        /// <summary>
        /// Each level is asked only for its own declared instance fields, public or not, so private
        /// fields of base classes are found; the nearest declaring type wins, and null means no
        /// level has the field.
        /// </summary>
        private static FieldInfo Field(Type type, string name)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo field = current.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) { return field; }
            }
            return null;
        }

        private bool Resolve()
        {
            // The first success is cached; later calls skip every check.
            if (parentType != null) { return true; }
            Type type = typeof(EnemyParent);
            if (type == null || !typeof(Component).IsAssignableFrom(type)) { return false; }
            FieldInfo name = Field(type, "enemyName");
            FieldInfo localized = Field(type, "enemyNameLocalized");
            // The localized field must be a reference type because actor bindings write null into
            // it.
            if (name == null || name.FieldType != typeof(string) || localized == null || localized.FieldType.IsValueType) { return false; }
            parentType = type;
            nameField = name;
            localizedField = localized;
            return true;
        }

        // The parent counts only when its head, enemy and parent links all agree.
        private bool Verified(Component parent)
        {
            // Inactive children are included. A head passes when its nearest EnemyParent is this
            // parent and its nearest Enemy lies under it and resolves back to it; the first
            // passing head is enough.
            foreach (EnemyHeadController head in parent.GetComponentsInChildren<EnemyHeadController>(true))
            {
                Component owner = head.GetComponentInParent<EnemyParent>();
                if (owner != parent) { continue; }
                Component enemy = head.GetComponentInParent<Enemy>();
                if (enemy == null || !enemy.transform.IsChildOf(parent.transform) || enemy.GetComponentInParent<EnemyParent>() != parent) { continue; }
                FieldInfo headEnemy = Field(typeof(EnemyHeadController), "Enemy");
                Component linkedEnemy = headEnemy == null ? null : headEnemy.GetValue(head) as Component;
                // A missing or null reflected link is not a mismatch; only a link to a different
                // object rejects the head. The same rule holds for the two checks below.
                if (linkedEnemy != null && linkedEnemy != enemy) { continue; }
                FieldInfo enemyParent = Field(enemy.GetType(), "EnemyParent");
                Component linkedParent = enemyParent == null ? null : enemyParent.GetValue(enemy) as Component;
                if (linkedParent != null && linkedParent != parent) { continue; }
                FieldInfo parentEnemy = Field(parentType, "Enemy");
                Component parentLinkedEnemy = parentEnemy == null ? null : parentEnemy.GetValue(parent) as Component;
                if (parentLinkedEnemy != null && parentLinkedEnemy != enemy) { continue; }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches an actor to a prefab binding by object name, allowing Unity's clone suffixes: an
        /// actor named "X(Clone)" or "X (Clone)" matches a binding whose TechnicalName is "X". The
        /// first match in dictionary order is returned.
        /// </summary>
        private Binding SourceFor(Component actor)
        {
            foreach (Binding binding in bindings.Values)
            {
                if (!binding.Actor && binding.Parent != null && DisplayNamePolicy.SamePrefab(actor.name, binding.TechnicalName)) { return binding; }
            }
            return null;
        }

        private void Bind(Component parent, bool actor, Action<string> log)
        {
            int id = parent.GetInstanceID();
            // A component is bound at most once until RestoreAll clears the map, so repeated Apply
            // calls touch only new parents.
            if (bindings.ContainsKey(id) || !Verified(parent)) { return; }
            string original = nameField.GetValue(parent) as string;
            // Any name other than exactly "Headman" is left alone, except an actor already showing
            // Ralterel; that one is bound only if a prefab binding supplies its true original
            // name.
            if (!DisplayNamePolicy.Original(original))
            {
                Binding source = actor && original == DisplayNamePolicy.Target ? SourceFor(parent) : null;
                if (source == null) { return; }
                original = source.OriginalName;
            }
            Binding binding = new Binding
            {
                Parent = parent,
                Actor = actor,
                OriginalName = original,
                OriginalLocalized = localizedField.GetValue(parent),
                TechnicalName = parent.name
            };
            // The entry is added before the writes so the catch can undo a partial write:
            // originals go back, the entry is removed and the exception reaches Apply's caller.
            bindings.Add(id, binding);
            try
            {
                nameField.SetValue(parent, DisplayNamePolicy.Target);
                // Only actors lose their localized value; prefab bindings keep it, which the log
                // reports as localizedFallback.
                if (actor) { localizedField.SetValue(parent, null); }
            }
            catch
            {
                nameField.SetValue(parent, binding.OriginalName);
                if (actor) { localizedField.SetValue(parent, binding.OriginalLocalized); }
                bindings.Remove(id);
                throw;
            }
            log((actor ? "ACTOR" : "PREFAB") + "; technicalName=" + binding.TechnicalName
                + "; displayName=Ralterel; localizedFallback=" + (actor ? "disabled" : "preserved"));
        }

        internal void Apply(Action<string> log)
        {
            // Nothing is renamed when the fields cannot be resolved; the caller receives an
            // exception instead.
            if (!Resolve()) { throw new InvalidOperationException("Native enemy display fields are unavailable; presentation names were not changed."); }
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, Binding> pair in bindings)
            {
                if (pair.Value.Parent == null) { stale.Add(pair.Key); }
            }
            foreach (int id in stale) { bindings.Remove(id); }
            // FindObjectsOfTypeAll also returns loaded assets; a scene that is not valid marks a
            // prefab, a valid one a live actor.
            Object[] found = Resources.FindObjectsOfTypeAll(parentType);
            // Prefabs first, so running actors can find their stock source.
            foreach (Object item in found)
            {
                Component parent = item as Component;
                if (parent != null && !parent.gameObject.scene.IsValid()) { Bind(parent, false, log); }
            }
            foreach (Object item in found)
            {
                Component parent = item as Component;
                if (parent != null && parent.gameObject.scene.IsValid()) { Bind(parent, true, log); }
            }
        }

        internal void RestoreAll()
        {
            // With no bindings there is nothing to undo, and parentType may still be unresolved.
            if (bindings.Count == 0) { return; }
            foreach (Object item in Resources.FindObjectsOfTypeAll(parentType))
            {
                Component parent = item as Component;
                if (parent == null) { continue; }
                // Covers scene actors that were never bound but carry Ralterel, such as instances
                // created from a renamed prefab after the last Apply. Only their name is reset,
                // since their localized value was never cleared.
                if (parent.gameObject.scene.IsValid() && !bindings.ContainsKey(parent.GetInstanceID()))
                {
                    Binding source = SourceFor(parent);
                    if (source != null && nameField.GetValue(parent) as string == DisplayNamePolicy.Target && Verified(parent))
                    {
                        nameField.SetValue(parent, source.OriginalName);
                    }
                }
            }
            foreach (Binding binding in bindings.Values)
            {
                // Owns checks that the name still reads Ralterel and, for actors, that the
                // localized value is still null; values changed by other code since binding are
                // kept.
                if (binding.Parent != null && DisplayNamePolicy.Owns(nameField.GetValue(binding.Parent) as string, localizedField.GetValue(binding.Parent), binding.Actor))
                {
                    nameField.SetValue(binding.Parent, binding.OriginalName);
                    if (binding.Actor) { localizedField.SetValue(binding.Parent, binding.OriginalLocalized); }
                }
            }
            // Cleared even for skipped entries, so the next Apply starts from the current live
            // values.
            bindings.Clear();
        }
    }
}

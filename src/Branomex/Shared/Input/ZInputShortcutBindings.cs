/*
 * Pulls control paths out of a button definition returned by the caller's lookup function. It
 * walks ButtonAction, then controls or activeControl, then path, all by name through reflection.
 * Both readers return an empty list whenever the definition, any intermediate member or the path
 * is missing, so callers treat unreadable bindings like absent ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Branomex.Shared.Input
{
    /// <summary>
    /// Reads Valheim's loaded button bindings by reflection, without
    /// referencing the game's input types directly.
    /// </summary>
    internal static class ZInputShortcutBindings
    {
        public static IReadOnlyList<string> GetEffectiveControlPaths(
            Func<string, object> getButtonDef,
            string buttonName)
        {
            var buttonDef = getButtonDef(buttonName);
            if (buttonDef == null)
            {
                return Array.Empty<string>();
            }

            var action = GetMemberValue(buttonDef, "ButtonAction");
            // If controls is not enumerable, the cast yields null and the action counts as
            // unbound.
            var controls = GetMemberValue(action, "controls") as IEnumerable;
            if (controls == null)
            {
                return Array.Empty<string>();
            }

            var paths = new List<string>();
            foreach (var control in controls)
            {
                var path = GetMemberValue(control, "path") as string;
                // Blank paths are dropped, so HasAnyControlPath sees only real bindings.
                if (path != null && !string.IsNullOrWhiteSpace(path))
                {
                    paths.Add(path);
                }
            }

            return paths;
        }

        /// <summary>
        /// Reads the path of the control that is active for the button's action.
        /// </summary>
        public static IReadOnlyList<string> GetActiveControlPaths(
            Func<string, object> getButtonDef,
            string buttonName)
        {
            var buttonDef = getButtonDef(buttonName);
            if (buttonDef == null)
            {
                return Array.Empty<string>();
            }

            // A null ButtonAction passes through GetMemberValue as null and gives an empty result
            // instead of throwing.
            var controlBinding = GetMemberValue(
                GetMemberValue(buttonDef, "ButtonAction"),
                "activeControl");
            var path = GetMemberValue(controlBinding, "path") as string;
            if (path == null || string.IsNullOrWhiteSpace(path))
            {
                return Array.Empty<string>();
            }

            return new[] { path };
        }

        /// <summary>
        /// Looks members up on every call, with no caching. It tries a public or non-public
        /// instance property, then a field of that name, then the backing field an auto-property of
        /// that name would use, and returns null when none exists.
        /// </summary>
        private static object GetMemberValue(object instance, string memberName)
        {
            if (instance == null)
            {
                return null;
            }

            var type = instance.GetType();
            var property = type.GetProperty(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
            {
                return property.GetValue(instance);
            }

            var field = type.GetField(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
                type.GetField(
                    "<" + memberName + ">k__BackingField",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field?.GetValue(instance);
        }
    }
}

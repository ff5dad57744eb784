/*
 * Reads an action's bound control paths and its active control path by reflection, starting from a
 * button definition returned by the caller's lookup. Each level is found by member name, so a
 * missing member or a null value anywhere in the chain yields an empty list instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Branomex.Shared.Input
{
    internal static class ZInputShortcutBindings
    {
        public static IReadOnlyList<string> GetEffectiveControlPaths(
            Func<string, object> getButtonDef,
            string buttonName)
        {
            object buttonDef = getButtonDef(buttonName);
            if (buttonDef == null)
            {
                return Array.Empty<string>();
            }

            // GetMemberValue returns null for a null instance, so a missing ButtonAction makes
            // controls null and the type check below returns an empty array.
            object controls = GetMemberValue(GetMemberValue(buttonDef, "ButtonAction"), "controls");
            if (!(controls is System.Collections.IEnumerable controlsEnumerable))
            {
                return Array.Empty<string>();
            }

            List<string> paths = new List<string>();
            foreach (object control in controlsEnumerable)
            {
                // Entries whose path is missing, not a string, or blank are skipped.
                if (GetMemberValue(control, "path") is string path && !string.IsNullOrWhiteSpace(path))
                {
                    paths.Add(path);
                }
            }

            return paths;
        }

        public static IReadOnlyList<string> GetActiveControlPaths(
            Func<string, object> getButtonDef,
            string buttonName)
        {
            object buttonDef = getButtonDef(buttonName);
            if (buttonDef == null)
            {
                return Array.Empty<string>();
            }

            object activeControlPath = GetMemberValue(GetMemberValue(GetMemberValue(buttonDef, "ButtonAction"), "activeControl"), "path");
            if (!(activeControlPath is string path) || string.IsNullOrWhiteSpace(path))
            {
                return Array.Empty<string>();
            }

            // The result holds at most one path, the one from the action's current active control.
            return new[] { path };
        }

        private static object GetMemberValue(object instance, string memberName)
        {
            if (instance == null)
            {
                return null;
            }

            Type type = instance.GetType();
            // Properties are tried before fields, and non-public members are included.
            PropertyInfo property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
            {
                return property.GetValue(instance);
            }

            // If no field has the plain name, the auto-property backing field name
            // "<name>k__BackingField" is tried next. If that is also absent, the result is null.
            FieldInfo field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? type.GetField("<" + memberName + ">k__BackingField", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field?.GetValue(instance);
        }
    }
}

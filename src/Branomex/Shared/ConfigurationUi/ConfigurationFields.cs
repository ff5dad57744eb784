/*
 * Turns a configuration object into a flat list of UI field descriptors, and reads or edits single
 * values inside YAML text by a dotted path. Describe walks the object's public read-write
 * properties recursively, pairing each value with the same property of a defaults object,
 * classifying leaves by declared type and letting ApplyDisplayText replace generic labels with
 * scope-aware wording. Each leaf's value and default are serialized through
 * ModuleConfigProtocolV1.SerializePayload. HasNonFinite is a separate recursive scan for NaN or
 * infinite numbers. Get and Set parse YAML with YamlDotNet, follow mapping keys along the same
 * dotted paths Describe emits as StableId, and turn the result back into text through Dump.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using YamlDotNet.RepresentationModel;

namespace Branomex.Shared.ConfigurationUi;
internal static class ConfigurationFields
{
    /// <summary>
    /// Returns one descriptor per leaf setting, in property declaration order with nested objects
    /// expanded in place; defaults must expose the same properties as value, because each property
    /// getter is called on both objects.
    /// </summary>
    public static List<ConfigurationDescriptor> Describe(object value, object defaults, string scope)
    {
        var rows = new List<ConfigurationDescriptor>();
        Walk(value, defaults, "", scope, rows);
        return rows;
    }

    /// <summary>
    /// Recursive worker: path is the dotted prefix built so far ("" at the root), and rows collects
    /// leaves as they are found.
    /// </summary>
    private static void Walk(object value, object defaults, string path, string scope, List<ConfigurationDescriptor> rows)
    {
        // Only public instance properties that can be both read and written count as settings;
        // get-only properties are ignored at every level.
        foreach (var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite))
        {
            if (property.Name == "SchemaVersion") continue;
            var child = property.GetValue(value);
            // The default is read before the null check on child, so defaults must be a non-null
            // object of a compatible type even when the value is skipped.
            var defaultChild = property.GetValue(defaults);
            var childPath = path == "" ? property.Name : path + "." + property.Name;
            // A null value produces no row and is not descended into.
            if (child == null) continue;
            var type = property.PropertyType;
            // Order matters: string is checked before StringList because string implements
            // IEnumerable<char>, and StringList is checked before PortalRules so a List<string>
            // (which is also an IList) becomes "StringList". Any other IList is "PortalRules". An
            // empty kind means a nested settings object.
            var kind = type == typeof(bool) ? "Toggle"
                : type.IsEnum ? "Enum"
                : type == typeof(string) ? "Text"
                : typeof(IEnumerable<string>).IsAssignableFrom(type) ? "StringList"
                : typeof(IList).IsAssignableFrom(type) ? "PortalRules"
                : (type.IsPrimitive || type == typeof(decimal)) ? "Number" : "";
            if (kind == "")
            {
                // A missing default object is replaced by a freshly constructed instance of the
                // declared type, so nested defaults come from that type's constructor and
                // initializers; this requires a parameterless constructor.
                Walk(child, defaultChild ?? Activator.CreateInstance(type), childPath, scope, rows);
                continue;
            }
            // Splits camel case at each lowercase-to-uppercase boundary, e.g.
            // "MaximumSearchRadius" becomes "Maximum Search Radius"; this is only the fallback
            // label.
            var label = Regex.Replace(property.Name, "([a-z])([A-Z])", "$1 $2");
            var help = kind == "StringList" ? "Search prefabs or add custom IDs / * and ? patterns. Deny takes precedence."
                : kind == "PortalRules" ? "Lower priority wins; ties use list order. Tags and prefabs both match. Null Allow inherits; an empty Allow denies all." : "";
            // Runs after the generic label and help are set, so paths with no special wording keep
            // the fallback text.
            ApplyDisplayText(childPath, scope, ref label, ref help);
            var row = new ConfigurationDescriptor {
                StableId = childPath, Kind = kind, Scope = scope, Label = label,
                Group = childPath.Split('.')[0], ValueYaml = ModuleConfigProtocolV1.SerializePayload(child),
                DefaultYaml = ModuleConfigProtocolV1.SerializePayload(defaultChild), Help = help,
                ApplyTiming = "After saving" };
            // Enum rows carry their member names so the UI can offer a fixed choice.
            if (type.IsEnum) row.AllowedValues = Enum.GetNames(type).ToList();
            rows.Add(row);
        }
    }

    /// <summary>
    /// Overrides label and help for known paths under Allies, Enemies and Carts, using "Player"
    /// scope (case-insensitive) for preference wording and server wording otherwise. Checks run in
    /// order and the first match returns, so a specific exact path must come before a broader
    /// suffix test that would also match it.
    /// </summary>
    private static void ApplyDisplayText(string path, string scope, ref string label, ref string help)
    {
        var player = scope.Equals("Player", StringComparison.OrdinalIgnoreCase);
        var isAllies = path.StartsWith("Allies.", StringComparison.Ordinal);
        var isEnemies = path.StartsWith("Enemies.", StringComparison.Ordinal);
        var isCarts = path.StartsWith("Carts.", StringComparison.Ordinal);
        if (isAllies || isEnemies)
        {
            var creatureType = isAllies ? "Ally" : "Enemy";
            var creaturePlural = isAllies ? "Allies" : "Enemies";
            var personalEnablePrefix = isAllies && player ? "Transport" : "Allow";
            // Only the top-level Allies.Enabled and Enemies.Enabled are handled here; deeper
            // ".Enabled" paths fall through to the Portals, Dungeons and Basements suffix checks
            // below.
            if (path.EndsWith(".Enabled", StringComparison.Ordinal))
            {
                if (path == "Allies.Enabled" || path == "Enemies.Enabled")
                {
                    label = isAllies
                        ? (player ? "Transport Allies" : "Allow Ally Transport")
                        : "Allow Enemy Transport";
                    help = isAllies && player
                        ? "Your preference can turn ally transport off, but cannot override the server's rules."
                        : isAllies ? "The server setting that allows or blocks ally transport."
                        : "Controls whether the server transports eligible enemies.";
                    return;
                }
            }
            if (path == "Enemies.Mode") { label = "Enemy Portal Behavior"; help = "Choose whether eligible enemies travel with you or block portal use. This setting applies only when enemy transport is enabled."; return; }
            if (path == "Allies.Mode") { label = "Ally Transport Mode"; help = "Choose which tamed allies may travel with you. Animals must also meet the server's rules."; return; }
            // The suffix has no leading dot, so it matches any segment ending in
            // MaximumSearchRadius; it does not match Allies.SearchRadius, which is handled by the
            // exact check below.
            if (path.EndsWith("MaximumSearchRadius", StringComparison.Ordinal)) { label = "Maximum " + creatureType + " Search Distance"; help = isAllies ? "Server limit for how far from you allies can be found." : "Maximum distance from you for eligible enemies to be found."; return; }
            if (path.EndsWith("MaximumSearchHeightRadius", StringComparison.Ordinal)) { label = "Maximum " + creatureType + " Search Height"; help = isAllies ? "Server limit for the vertical distance used to find allies." : "Maximum vertical distance used to find eligible enemies."; return; }
            if (path == "Allies.SearchRadius") { label = "Ally Search Distance"; help = "How far from you to look for allies, up to the server's maximum."; return; }
            if (path == "Allies.SearchHeightRadius") { label = "Ally Search Height"; help = "Vertical distance for finding allies, up to the server's maximum."; return; }
            if (path.EndsWith(".Allow", StringComparison.Ordinal)) { label = "Allowed " + creaturePlural; help = "Choose matching creature prefabs. Use all or * for all. A creature on the blocked list cannot be transported, even if it matches this list."; return; }
            if (path.EndsWith(".Deny", StringComparison.Ordinal)) { label = "Blocked " + creaturePlural; help = "Matching creatures are never transported, even if they also match the allowed list."; return; }
            // For allies in player scope the label reads "Transport Allies Through Portals"; every
            // other combination uses personalEnablePrefix, e.g. server-scope enemies give "Allow
            // Enemy Transport Through Portals".
            if (path.EndsWith(".Portals.Enabled", StringComparison.Ordinal)) { label = isAllies && player ? "Transport " + creaturePlural + " Through Portals" : personalEnablePrefix + " " + creatureType + " Transport Through Portals"; help = player && isAllies ? "Your preference for taking allies through portals, subject to server rules." : "Controls " + creatureType.ToLowerInvariant() + " transport through portals."; return; }
            if (path.EndsWith(".Dungeons.Enabled", StringComparison.Ordinal)) { label = isAllies && player ? "Transport " + creaturePlural + " Through Dungeons" : personalEnablePrefix + " " + creatureType + " Transport Through Dungeons"; help = player && isAllies ? "Your preference for taking allies through dungeon entrances, subject to server rules." : "Controls transport through dungeon entrances and exits."; return; }
            if (path.EndsWith(".Basements.Enabled", StringComparison.Ordinal)) { label = isAllies && player ? "Transport " + creaturePlural + " Through Basements" : personalEnablePrefix + " " + creatureType + " Transport Through Basements"; help = player && isAllies ? "Your preference for taking allies through supported basements, subject to server rules." : "Controls transport when entering or leaving a supported basement."; return; }
            if (path.EndsWith(".Rules", StringComparison.Ordinal)) { label = creatureType + " Portal Rules"; help = "Rules for which " + creaturePlural.ToLowerInvariant() + " can use matching portals. Lower priority numbers win; ties follow list order."; return; }
            if (path == "Allies.Placement.Dungeons.Radius") { label = "Dungeon Ally Landing Radius"; help = "Maximum distance from the dungeon exit used to find a safe landing spot for allies."; return; }
            if (path == "Allies.Placement.Basements.Radius") { label = "Basement Ally Landing Radius"; help = "Maximum distance from the arrival point used to find a safe landing spot for allies in basements."; return; }
            if (path == "Allies.Placement.Radius") { label = "Ally Landing Radius"; help = "Maximum distance from the arrival point used to find a safe landing spot for allies."; return; }
            // Reached only by Placement radius paths not matched exactly above, e.g.
            // "Enemies.Placement.Radius" becomes "Enemy Landing Radius".
            // "Enemies.Placement.MaximumRadius" does not end with ".Radius", so it reaches its own
            // check on the next line.
            if (path.EndsWith(".Radius", StringComparison.Ordinal) && path.IndexOf(".Placement", StringComparison.Ordinal) >= 0) { label = creatureType + " Landing Radius"; help = "Maximum distance from the arrival point used to find a safe landing spot."; return; }
            if (path == "Enemies.Placement.MaximumRadius") { label = "Enemy Landing Radius"; help = "Maximum distance from the arrival point used to find a safe enemy landing spot."; return; }
            if (path.EndsWith(".MaximumHeightDifference", StringComparison.Ordinal)) { label = "Maximum " + creatureType + " Landing Height Difference"; help = "Maximum allowed height difference between the arrival point and landing spot."; return; }
            if (path.EndsWith(".DistanceFromPlayer", StringComparison.Ordinal)) { label = creatureType + " Landing Distance from Player"; help = "Minimum distance between you and a creature's landing spot."; return; }
            if (path.EndsWith(".Spacing", StringComparison.Ordinal)) { label = "Spacing Between " + creaturePlural; help = "Minimum distance between creatures placed after arrival."; return; }
            if (path.EndsWith(".Water", StringComparison.Ordinal)) { label = "Water Policy for " + creaturePlural; help = "Choose whether landing spots may be in water, must be in water, or avoid water."; return; }
            if (path.EndsWith(".RequireNaturalGroundOnExit", StringComparison.Ordinal)) { label = "Require Natural Ground on Dungeon Exit"; help = "Only place creatures on natural ground when leaving a dungeon."; return; }
            if (path.EndsWith(".RequireClearance", StringComparison.Ordinal)) { label = "Require Clear Space in Basements"; help = "Only place creatures where there is enough clear space."; return; }
        }
        else if (isCarts)
        {
            // For carts, player scope drops the "Allow " prefix from labels and words the help as
            // a preference that can only narrow server rules.
            if (path == "Carts.Enabled") { label = player ? "Cart Transport" : "Allow Cart Transport"; help = player ? "Your preference can turn cart transport off, but cannot override the server's rules." : "The server-wide setting for cart transport. Player preferences can only restrict it."; return; }
            if (path.EndsWith(".Portals.Enabled", StringComparison.Ordinal)) { label = (player ? "" : "Allow ") + "Cart Transport Through Portals"; help = player ? "Your preference for taking carts through portals, subject to server rules." : "Allows carts to travel through portals, subject to world rules."; return; }
            if (path.EndsWith(".Dungeons.Enabled", StringComparison.Ordinal)) { label = (player ? "" : "Allow ") + "Cart Transport Through Dungeons"; help = player ? "Your preference for taking carts through dungeon entrances, subject to server rules." : "Allows carts to travel through dungeon entrances, subject to world rules."; return; }
            if (path.EndsWith(".Basements.Enabled", StringComparison.Ordinal)) { label = (player ? "" : "Allow ") + "Cart Transport Through Basements"; help = player ? "Your preference for taking carts through supported basements, subject to server rules." : "Allows carts to travel through supported basements, subject to world rules."; return; }
            if (path.EndsWith(".SearchRadius", StringComparison.Ordinal)) { label = "Cart Search Distance"; help = "Maximum distance from you to find a cart."; return; }
            if (path.EndsWith(".ForwardOffset", StringComparison.Ordinal)) { label = "Cart and Player Forward Offset"; help = "Sets how far ahead to place a detached cart and how far forward you move when an attached cart arrives. Must be greater than 0 and at most 20."; return; }
            if (path.EndsWith(".ReattachRadius", StringComparison.Ordinal)) { label = "Distance to Reattach Cart"; help = "Maximum distance used to find the cart for reattachment. Must be greater than 0 and at most 100."; }
        }
    }

    /// <summary>
    /// Recursively reports whether a float or double anywhere inside value is NaN or infinite,
    /// searching collection items and readable public properties.
    /// </summary>
    public static bool HasNonFinite(object value)
    {
        // Strings are excluded here before the IEnumerable test below, which would otherwise walk
        // them character by character.
        if (value == null || value is string || value is bool || value.GetType().IsEnum) return false;
        if (value is float f) return float.IsNaN(f) || float.IsInfinity(f);
        if (value is double d) return double.IsNaN(d) || double.IsInfinity(d);
        if (value.GetType().IsPrimitive) return false;
        // Returns true at the first non-finite item; an empty collection yields false.
        if (value is IEnumerable items) { foreach (var item in items) if (HasNonFinite(item)) return true; return false; }
        // Every readable public property is checked, so one NaN in any nested object makes the
        // whole value non-finite.
        return value.GetType().GetProperties().Where(p => p.CanRead).Any(p => HasNonFinite(p.GetValue(value)));
    }

    /// <summary>
    /// Returns the YAML text of the node at a dotted path in the first document, e.g.
    /// "Carts.SearchRadius". Each segment must be an existing key of a mapping, otherwise the
    /// lookup or cast throws.
    /// </summary>
    public static string Get(string yaml, string path)
    {
        return Dump(Find(Load(yaml).Documents[0].RootNode, path));
    }

    /// <summary>
    /// Replaces the node at a dotted path, or adds it when only the final key is missing, with the
    /// parsed root of value, then returns the whole first document re-emitted. Every intermediate
    /// key must already exist and resolve to a mapping.
    /// </summary>
    public static string Set(string yaml, string path, string value)
    {
        var document = Load(yaml);
        var names = path.Split('.');
        YamlNode node = document.Documents[0].RootNode;
        // Stops one segment short so the last name can be assigned on its parent mapping rather
        // than read.
        for (var i = 0; i < names.Length - 1; ++i)
            node = ((YamlMappingNode)node).Children[new YamlScalarNode(names[i])];
        ((YamlMappingNode)node).Children[new YamlScalarNode(names[names.Length - 1])] = Load(value).Documents[0].RootNode;
        return Dump(document.Documents[0].RootNode);
    }

    /// <summary>
    /// Descends one mapping level per dot-separated name; a missing key or a non-mapping node along
    /// the way throws instead of returning null.
    /// </summary>
    private static YamlNode Find(YamlNode node, string path)
    {
        foreach (var name in path.Split('.'))
            node = ((YamlMappingNode)node).Children[new YamlScalarNode(name)];
        return node;
    }

    private static YamlStream Load(string yaml)
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(yaml));
        return stream;
    }

    /// <summary>
    /// Wraps the node in a new single-document stream and writes it with invariant culture; the
    /// false argument tells Save not to assign anchors.
    /// </summary>
    public static string Dump(YamlNode node)
    {
        var output = new StringWriter(CultureInfo.InvariantCulture);
        new YamlStream(new YamlDocument(node)).Save(output, false);
        return output.ToString();
    }
}

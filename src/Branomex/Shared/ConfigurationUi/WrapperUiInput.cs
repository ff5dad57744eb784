/*
 * Reports whether the configuration UI of another loaded plugin is open, by reading that plugin's
 * public boolean property through reflection.
 */
using System.Reflection;

namespace Branomex.Shared.ConfigurationUi
{
    internal static class WrapperUiInput
    {
        private static object _instance;private static PropertyInfo _property;
        /// <summary>
        /// The property lookup is cached and done again only when the plugin instance changes. A
        /// missing property, a non-boolean property or a throwing getter all give false.
        /// </summary>
        public static bool IsBlocking { get { if(!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("branomex.TeleportEverything",out var info))return false;if(_instance!=info.Instance){_instance=info.Instance;_property=_instance.GetType().GetProperty("IsConfigurationUiOpen",BindingFlags.Instance|BindingFlags.Public);}try{return _property?.PropertyType==typeof(bool)&&_property.GetValue(_instance) is bool b&&b;}catch{return false;} } }
    }
}

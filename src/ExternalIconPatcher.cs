/*
 * Gives another plugin's PluginConfigurator entry an icon from an embedded resource, finding the
 * entry by its guid. Tick is meant to be called repeatedly; each call runs TryApply, which reaches
 * the configurator controller's static configs list by reflection. Retries stop once the entry has
 * been found and the icon loaded, or after 301 attempts. An image already set on the entry is
 * never replaced. The exception path and LogOnce share _loggedMissing, so at most one warning is
 * ever written.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using PluginConfig.API;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    /// <summary>
    /// Add an icon to the player's existing Unretro Style Indicator
    /// entry, without creating a second Config entry.
    /// </summary>
    internal static class ExternalIconPatcher
    {
        // Must mirror the GUID of the Unretro Style Indicator plugin.
        private const string UnretroGuid = "exampleauthor.ukmod_unretro_styleindicator";
        private const string ControllerTypeName = "PluginConfig.PluginConfiguratorController";

        private static Sprite _icon;
        private static bool _done;
        private static int _attempts;
        private static bool _loggedMissing;

        public static void Tick()
        {
            // The post-increment lets calls with _attempts 0 through 300 try, 301 attempts in all;
            // after that Tick does nothing, even if the controller appears later.
            if (_done || _attempts++ > 300) return;
            try
            { _done = TryApply(); }
            catch (Exception e)
            {
                if (!_loggedMissing) { CoinIdolIgnorePlugin.Log?.LogWarning("[coin-idol] 第三方图标修补异常: " + e.Message); _loggedMissing = true; }
            }
        }

        private static bool TryApply()
        {
            Type ctrl = FindControllerType();
            if (ctrl == null)
            {
                LogOnce("[coin-idol] 未找到配置控制器类型，第三方图标挂接推迟。");
                return false;
            }

            FieldInfo configsField = ctrl.GetField("configs", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (configsField == null)
            {
                LogOnce("[coin-idol] 未找到控制器 configs 列表字段，第三方图标挂接推迟。");
                return false;
            }
            IList configs = configsField.GetValue(null) as IList;
            // An empty list means no entries are registered yet, so this returns false and the
            // next Tick tries again.
            if (configs == null || configs.Count == 0) return false;

            // The icon is loaded once and reused; if the resource is missing it stays null and the
            // load is retried on each attempt.
            if (_icon == null) _icon = IconLoader.Load("icons.unretro.png");

            bool found = false;
            foreach (object o in configs)
            {
                if (!(o is PluginConfigurator cfg) || cfg.guid != UnretroGuid) continue;
                found = true;
                if (cfg.image == null && _icon != null)
                {
                    cfg.image = _icon;
                    CoinIdolIgnorePlugin.Log?.LogInfo("[coin-idol] 已为 Unretro Style Indicator 条目补挂图标。");
                }
            }
            // A found entry with no icon still returns false, so the attempts keep running until
            // they are used up.
            return found && _icon != null;
        }

        private static Type FindControllerType()
        {
            Type direct = AccessTools.TypeByName(ControllerTypeName);
            if (direct != null) return direct;

            // Fallback scan over the loaded assemblies; any assembly that throws on lookup is
            // skipped.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type type = assembly.GetType(ControllerTypeName);
                    if (type != null) return type;
                }
                catch { }
            }
            return null;
        }

        private static void LogOnce(string message)
        {
            if (_loggedMissing) return;
            CoinIdolIgnorePlugin.Log?.LogWarning(message);
            _loggedMissing = true;
        }
    }
}

using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SomeTweaks.Features
{
    /// <summary>
    /// Keeps waterfalls drawn: when a level loads, the waterfall renderers it leaves switched off
    /// are shown again.
    /// </summary>
    internal static class VisibleWaterFall
    {
        private const string Section = "VisibleWaterFall";

        private static ConfigEntry<bool> s_enabled;

        public static void Init(ConfigFile config)
        {
            s_enabled = config.Bind(Section, "Enabled", true,
                "Keeps waterfalls drawn: when a level loads, waterfall renderers it leaves switched off are shown.");

            SceneManager.sceneLoaded += (scene, _) =>
            {
                if (!s_enabled.Value) return;
                // Inactive objects are searched too; a renderer counts when its object's name
                // contains "Waterfall" in any case.
                foreach (var root in scene.GetRootGameObjects())
                {
                    foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                    {
                        if (renderer.gameObject.name.IndexOf("Waterfall", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        renderer.enabled = true;
                        renderer.forceRenderingOff = false;
                    }
                }
            };
        }
    }
}

// The start: does the mod loader's part and no more. It creates the plugin on a GameObject as the loader
// does, registers it in Chainloader.PluginInfos, runs the engine loop for a few frames and exits.
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

var manager = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(manager);
var plugin = (BaseUnityPlugin)manager.AddComponent(typeof(SomeTweaks.Plugin));
Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
EngineLoop.Step(10);

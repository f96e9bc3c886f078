// Does the mod loader's part and no more: records the two mods as installed, adds the plugin to a
// GameObject (Awake runs), sends it Start, asks the pasture mod about a hired NPC and a tamed
// animal, and destroys the plugin at the end. The config file is BepInEx/config/<GUID>.cfg under
// the working directory.
using System;
using BepInEx;
using BepInEx.Bootstrap;
using PastureBounds;
using PastureBoundsVfhPatch;
using UnityEngine;
using ValheimNpc;

Chainloader.PluginInfos[PastureBoundsVfhPatchPlugin.PastureBoundsGuid] = new PluginInfo
{
    Metadata = new BepInPlugin(PastureBoundsVfhPatchPlugin.PastureBoundsGuid, "PastureBounds", "1.4.0")
};
Chainloader.PluginInfos[PastureBoundsVfhPatchPlugin.VikingsForHireGuid] = new PluginInfo
{
    Metadata = new BepInPlugin(PastureBoundsVfhPatchPlugin.VikingsForHireGuid, "Vikings for Hire", "0.9.2")
};

var loader = new GameObject();
loader.AddComponent<PastureBoundsVfhPatchPlugin>();
loader.SendMessage("Start");

var viking = new GameObject();
var npc = viking.AddComponent<Character>();
npc.m_name = "Hired viking";
viking.AddComponent<VikingNpc>();
var animal = new GameObject().AddComponent<Character>();
animal.m_name = "Tamed boar";

foreach (var character in new[] { npc, animal })
{
    var blocked = AnimalContainmentPatches.ShouldBlockCharacter(character);
    Console.WriteLine($"{character.m_name}: {(blocked ? "blocked" : "not blocked")}");
}

UnityEngine.Object.Destroy(loader);

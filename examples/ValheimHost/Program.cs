// Plays the game and BepInEx for the Fitness plug-in on the stand-ins: starts the game with its
// vanilla prefabs, loads the plug-in with its config file, raises Jotunn's "vanilla prefabs
// available", prints what got registered, trains on a treadmill, sprints into muscle strain, wears
// the sportswear set, then unloads the plug-in and prints what is left.
using System.IO;
using System.Linq;
using BepInEx;
using Fitness;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

// Top-level statements drive the whole run, and the local functions Measure, Effects, Names and
// Print share its state. Measure and Effects read the player and run variables, so they are called
// only after those are assigned. Game time moves through Frame.Step, which Measure calls in 0.02 s
// frames. Each printed stamina or XP figure is therefore a before-and-after difference. The
// sportswear array lists the prefab names that are checked both while the plug-in is loaded and
// after it is unloaded.
string[] sportswear = { "FitnessAerobicsTop", "FitnessAerobicsLegs", "FitnessTrackJacket", "FitnessTrackPants", "FitnessSweatband" };
// The config file is written before the plug-in is loaded, because the stub ConfigFile reads its
// file only once, in its constructor; the file is named after Plugin.Guid.
Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "fitness-valheim-host");
Directory.CreateDirectory(Paths.ConfigPath);
File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"),
    "[Treadmill]\nRunExperienceMultiplier = 3\nStaminaConsumptionMultiplier = 2\n");
Print("Config: RunExperienceMultiplier = 3, StaminaConsumptionMultiplier = 2");

// Start comes first because the stub managers look prefabs up through ZNetScene.instance and
// ObjectDB.instance, and they find nothing until those exist.
VanillaGame.Start(0x5EED);
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();
// This is raised only after AddComponent, so anything the plug-in subscribed when its component
// was added is already on the event; raising it earlier would reach no handler.
PrefabManager.RaiseVanillaPrefabsAvailable();

Print("Status effects:");
// OfType keeps only SE_Stats entries. The format prints signed percentages: -0.25 prints -25% and
// 0.5 prints +50%. The skill part appears only when m_skillLevelModifier is nonzero, and 10 prints
// +10.
foreach (SE_Stats effect in ObjectDB.instance.m_StatusEffects.OfType<SE_Stats>())
    Print($"  {effect.name} \"{effect.m_name}\": run stamina {effect.m_runStaminaDrainModifier:+0%;-0%}"
        + (effect.m_skillLevelModifier != 0f ? $", {effect.m_skillLevel} {effect.m_skillLevelModifier:+0;-0}" : ""));
// The treadmill prefab is found by its clone name in the Hammer's piece table, the table it was
// registered into.
GameObject treadmillPrefab = PieceManager.Instance.GetPieceTable("Hammer").m_pieces.Find(prefab => prefab.name == "FitnessTreadmill");
Piece piece = treadmillPrefab.GetComponent<Piece>();
Print($"Piece \"{piece.m_name}\" in the Hammer's {piece.m_category} category at {piece.m_craftingStation.m_name}: "
    + string.Join(", ", piece.m_resources.Select(requirement => requirement.m_amount + " " + requirement.m_resItem.name)));
// The true argument includes inactive children, so renderers under disabled parts are listed too.
Print("  visual: " + string.Join(", ", treadmillPrefab.GetComponentsInChildren<MeshRenderer>(true)
    .Select(renderer => renderer.name + "[" + renderer.sharedMaterial.name + "]")));
foreach (string id in sportswear)
{
    ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(id).GetComponent<ItemDrop>().m_itemData.m_shared;
    // The recipe is matched by its item's prefab name, the same id used to fetch the item.
    Recipe recipe = ObjectDB.instance.m_recipes.Find(candidate => candidate.m_item.name == id);
    Print($"Item {id} \"{shared.m_name}\" ({shared.m_itemType}) at {recipe.m_craftingStation.m_name} level {recipe.m_minStationLevel}: "
        + string.Join(", ", recipe.m_resources.Select(requirement => requirement.m_amount + " " + requirement.m_resItem.name)));
    Print($"  icons: {string.Join(", ", shared.m_icons.Select(icon => icon.name))}; set effect: {shared.m_setStatusEffect.name}");
}

Player player = VanillaGame.SpawnPlayer(Vector3.zero, female: true);
Skills.Skill run = player.GetSkills().GetSkill(Skills.SkillType.Run);
GameObject treadmill = Object.Instantiate(treadmillPrefab, new Vector3(0f, 0f, 1f), Quaternion.identity);
Frame.Step(0.02f);
var hover = treadmill.GetComponent<Hoverable>();
Print("Hover: " + hover.GetHoverText().Replace("\n", " | "));
player.Interact(treadmill, false, false);
Print($"Used the treadmill: attached to {player.GetAttachPoint()?.name ?? "nothing"}");
// The belt slat's z is read before training, so the print can show how far the belt moved during
// it.
Transform slat = treadmill.transform.GetComponentsInChildren<Transform>().First(part => part.name == "BeltSlat0");
float slatZ = slat.localPosition.z;
// Measure(5f) runs round(5 / 0.02) = 250 frames while the player is attached to the treadmill.
var (trainingStamina, trainingXp) = Measure(5f);
Print($"Treadmill 5 s: stamina -{trainingStamina:0.##}, Run XP +{trainingXp:0.##}, belt slat moved {slatZ:0.##} -> {slat.localPosition.z:0.##}");
Print("Hover: " + hover.GetHoverText().Replace("\n", " | "));
player.Interact(treadmill, false, false);
Print($"Used it again: attached to {player.GetAttachPoint()?.name ?? "nothing"}");
player.SetControls(Vector3.forward, true, false);
var (runningStamina, runningXp) = Measure(5f);
// The ratios divide the treadmill figures by the ordinary ones: 30 stamina against 10 prints x3.
Print($"Ordinary running 5 s: stamina -{runningStamina:0.##}, Run XP +{runningXp:0.##} (treadmill x{trainingStamina / runningStamina:0.##} stamina, x{trainingXp / runningXp:0.##} XP)");
var save = new ZPackage();
// Save runs before m_customData is printed, and the package itself is not read again.
player.Save(save);
Print("Saved custom data: " + string.Join(", ", player.m_customData.Select(pair => pair.Key + "=" + pair.Value)));

// These 80 s, on top of the 5 s on the treadmill and the 5 s of ordinary running, give the 90 s
// printed next; the returned figures are discarded.
Measure(80f);
Print($"After 90 s of sprinting: {Effects()}");
// Measure tops stamina up to 1000 again first, so this second starts from the same level as the
// earlier measurements.
var (strainedStamina, _) = Measure(1f);
Print($"Running 1 s now costs {strainedStamina:0.##} stamina (10 without strain)");
player.SetControls(Vector3.zero, false, false);

// Each pair is an item prefab name and the variant index to wear.
foreach (var (id, variant) in new[] { ("FitnessAerobicsTop", 1), ("FitnessAerobicsLegs", 0), ("FitnessSweatband", 2) })
{
    // m_variant is set on the ItemData that Clone returns, not on the prefab's own m_itemData.
    ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(id).GetComponent<ItemDrop>().m_itemData.Clone();
    item.m_variant = variant;
    player.EquipItem(item);
}
Frame.Step(0.02f);
// The sharedMesh check uses Unity's bool conversion to skip renderers without a mesh before the
// mesh's name is read. Only meshes whose names start with Fitness are listed, each with its first
// material.
Print("Wearing: " + string.Join(", ", player.GetComponent<VisEquipment>().m_bodyModel.GetComponentsInChildren<SkinnedMeshRenderer>()
    .Where(skin => skin.sharedMesh && skin.sharedMesh.name.StartsWith("Fitness"))
    .Select(skin => skin.sharedMesh.name + " [" + skin.sharedMaterials[0].name + "]")));
Print($"Effects: {Effects()}; Run level {player.GetSkills().GetSkillLevel(Skills.SkillType.Run):0.#}");
player.SetControls(Vector3.forward, true, false);
Print($"Running 1 s with strain I and the full set costs {Measure(1f).Stamina:0.##} stamina");
player.SetControls(Vector3.zero, false, false);

// Destroying the loader object takes the Plugin component with it; the lines after it show what
// remains in each collection.
Object.Destroy(loader);
Print("Unloaded. Left: ObjectDB items " + Names(ObjectDB.instance.m_items) + ", status effects "
    + Names(ObjectDB.instance.m_StatusEffects) + ", ZNetScene " + Names(ZNetScene.instance.m_prefabs)
    + ", Hammer " + Names(PieceManager.Instance.GetPieceTable("Hammer").m_pieces)
    + ", sportswear in ItemManager " + sportswear.Count(id => ItemManager.Instance.GetItem(id) != null)
    + ", player effects " + Effects());
VanillaGame.Stop();

(float Stamina, float Xp) Measure(float seconds)
{
    // Stamina is topped up first so that float rounding stays far below the amounts measured.
    float stamina = player.m_stamina = 1000f, xp = run.m_accumulator + run.m_level * 1000f;
    // The frame count is rounded rather than truncated, because seconds / 0.02f in float can fall
    // just below a whole number.
    for (int step = 0; step < (int)System.Math.Round(seconds / 0.02f); step++) Frame.Step(0.02f);
    // Both results are differences from the values read before the frames, and XP combines level
    // and accumulator the same way on both sides.
    return (stamina - player.m_stamina, run.m_accumulator + run.m_level * 1000f - xp);
}

// Lists the display names (m_name) of the player's active status effects, or prints none when
// there are none.
string Effects() => player.GetSEMan().GetStatusEffects().Count == 0 ? "none"
    : string.Join(", ", player.GetSEMan().GetStatusEffects().Select(effect => effect.m_name));

static string Names<T>(System.Collections.Generic.IEnumerable<T> objects) where T : Object
{
    // The entry check uses Unity's bool conversion to drop null or destroyed objects before their
    // names are read.
    var names = objects.Where(entry => entry && entry.name.StartsWith("Fitness")).Select(entry => entry.name).ToList();
    return names.Count == 0 ? "none with Fitness" : string.Join(" ", names);
}

static void Print(string line) => System.Console.WriteLine(line);

// Plays the plug-in loader and the game: starts both plug-in assemblies, boots a world and prints
// what the plug-ins registered.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

// The config folder comes from the first command-line argument when one is given, otherwise from
// BepInEx/config under the working directory.
string configPath = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
// Assembly.Load throws if either plug-in assembly cannot be found, so a missing build stops the
// host before any world loads.
var plugins = GameHost.StartLoader(configPath, Assembly.Load("DalmeRia"), Assembly.Load("SteamBoatMod"));
GameHost host = GameHost.LoadWorld("English", new Vector3(0f, 0f, -5f));
host.StepSeconds(1f);

Debug.Echo = false;
foreach (var plugin in plugins) Console.WriteLine($"Plug-in started: {plugin.Info.Name} {plugin.Info.Version} ({plugin.Info.GUID})");
var hammerTable = host.ObjectDB.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
// Pieces, items and recipes are counted as LorviRia content by the _bal ending of their prefab
// names.
Console.WriteLine($"Hammer pieces: {hammerTable.m_pieces.Count}, LorviRia pieces: {hammerTable.m_pieces.Count(p => p.name.EndsWith("_bal"))}");
Console.WriteLine($"Items: {host.ObjectDB.m_items.Count} ({host.ObjectDB.m_items.Count(i => i.name.EndsWith("_bal"))} LorviRia), recipes: {host.ObjectDB.m_recipes.Count} ({host.ObjectDB.m_recipes.Count(r => r.m_item.name.EndsWith("_bal"))} LorviRia)");
Console.WriteLine($"Airship piece: {(hammerTable.m_pieces.Any(p => p.name == "Airship_Piece") ? "registered" : "missing")}");
// The name is the clone that SteamBoatMod registers; it reads missing when that plug-in did not
// start or found no Karve to clone.
Console.WriteLine($"Steam boat piece: {(hammerTable.m_pieces.Any(p => p.name == "SteamBoat_Piece") ? "registered" : "missing")}");

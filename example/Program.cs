// The start: plays MelonLoader's and the game's part, no more. A floor and the local player with
// the headset camera, LabFusion loaded as an installed mod (--no-fusion leaves it out), the mod
// loaded through its MelonInfo, then frames stepped for the seconds given (default 30).
using System;
using System.Linq;
using System.Reflection;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

float seconds = args.Where(a => !a.StartsWith("--")).Select(a => float.Parse(a, System.Globalization.CultureInfo.InvariantCulture)).DefaultIfEmpty(30f).First();

GameObject floor = new GameObject("Floor");
floor.transform.position = new Vector3(0f, -0.05f, 0f);
floor.transform.localScale = new Vector3(40f, 0.1f, 40f);
floor.AddComponent<Collider>();
PlayerSpawner.Spawn(Vector3.zero, true);

if (!args.Contains("--no-fusion")) Assembly.Load("LabFusion");
Loader.Load(Assembly.Load("DapUp"));
Loader.Run(seconds);
Console.WriteLine($"[Game] {seconds} s of game time played.");

/*
 * Under a command-line flag, this code drives the game from the main menu through a lobby into a
 * running game. It then writes item, powerup, drop-table, loot-container, mob and world-spawner
 * data to a JSON file and a Markdown summary, and quits. Three Harmony postfixes start delayed
 * coroutines, and static flags keep each automated step to one run per process. Data comes from
 * manager singletons, scene searches and reflection over non-public spawner fields. The JSON is
 * assembled by hand through helpers that take explicit comma flags, so every caller must leave the
 * comma off the last member of each object or array.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace TheOtherMuck
{
    public static class MuckRuntimeDataExtractor
    {
        /// <summary>
        /// IsEnabled compares every process argument against this flag, ignoring case. All three
        /// postfixes and the first two coroutines check it, so without the flag none of the
        /// automation or extraction runs.
        /// </summary>
        public const string CommandLineFlag = "--codex-muck-data-extract";
        // MUCK_DIST_DIR points the output at a folder of this machine; the default is the developer's own.
        private static readonly string DistDirectory = Environment.GetEnvironmentVariable("MUCK_DIST_DIR") ?? @"C:\Users\player\OneDrive\Documents\Muck\dist";
        /// <summary>
        /// Both output paths share DistDirectory, so the single Directory.CreateDirectory call in
        /// Extract prepares the folder for both files.
        /// </summary>
        public static readonly string JsonPath = Path.Combine(DistDirectory, "muck-runtime-data.json");
        public static readonly string SummaryPath = Path.Combine(DistDirectory, "muck-runtime-data-summary.md");

        /// <summary>
        /// These flags are set to true and never reset, so each step can happen at most once per
        /// process. This holds even if the patched Start methods run again, for example when a
        /// scene is reloaded.
        /// </summary>
        private static bool lobbyStarted;
        private static bool gameStarted;
        private static bool extractionStarted;

        /// <summary>
        /// The arguments are scanned again on every call; nothing is cached.
        /// </summary>
        public static bool IsEnabled()
        {
            return Environment.GetCommandLineArgs().Any(arg => string.Equals(arg, CommandLineFlag, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The postfix runs after MenuUI.Start. The coroutine is hosted on the menu instance, so
        /// Unity stops it if that MonoBehaviour is destroyed or disabled before the delay ends.
        /// </summary>
        [HarmonyPatch(typeof(MenuUI), "Start")]
        private static class MenuStartPatch
        {
            private static void Postfix(MenuUI __instance)
            {
                if (IsEnabled()) __instance.StartCoroutine(StartLobbyAfterMenuReady(__instance));
            }
        }

        /// <summary>
        /// Runs after SteamLobby.StartLobby, which StartLobbyAfterMenuReady triggers through
        /// menu.StartLobby. This chains the menu step into the game-start step.
        /// </summary>
        [HarmonyPatch(typeof(SteamLobby), "StartLobby")]
        private static class SteamLobbyStartPatch
        {
            private static void Postfix(SteamLobby __instance)
            {
                if (IsEnabled()) __instance.StartCoroutine(StartGameAfterLobbyReady());
            }
        }

        /// <summary>
        /// The coroutine is hosted on the Hotbar. It only begins polling here; actual extraction
        /// still waits until CanExtract reports that every manager is present.
        /// </summary>
        [HarmonyPatch(typeof(Hotbar), "Start")]
        private static class HotbarStartPatch
        {
            private static void Postfix(Hotbar __instance)
            {
                if (IsEnabled()) __instance.StartCoroutine(ExtractAfterWorldReady());
            }
        }

        /// <summary>
        /// The 1.5 second wait gives the menu time to finish its own setup. The flag and IsEnabled
        /// are checked after the wait, and lobbyStarted is set before StartLobby is called, so a
        /// second menu Start during the delay cannot open a second lobby.
        /// </summary>
        private static IEnumerator StartLobbyAfterMenuReady(MenuUI menu)
        {
            yield return new WaitForSeconds(1.5f);
            if (!IsEnabled() || lobbyStarted) yield break;
            lobbyStarted = true;
            Debug.Log("[MuckDataExtractor] Starting lobby.");
            menu.StartLobby();
        }

        /// <summary>
        /// If SteamLobby.Instance is still null after 2.5 seconds, the coroutine exits without
        /// setting gameStarted. A later StartLobby postfix can therefore try again.
        /// </summary>
        private static IEnumerator StartGameAfterLobbyReady()
        {
            yield return new WaitForSeconds(2.5f);
            if (!IsEnabled() || gameStarted || SteamLobby.Instance == null) yield break;
            gameStarted = true;
            Debug.Log("[MuckDataExtractor] Starting game.");
            SteamLobby.Instance.StartGame();
        }

        /// <summary>
        /// extractionStarted is set before the loop so that a second Hotbar.Start does not begin a
        /// parallel poll. The loop allows 180 checks 0.5 seconds apart, roughly 90 seconds of
        /// waiting. Once ready, it waits 4 more seconds before extracting and 1 second after
        /// writing before quitting. The process also quits on timeout, so an automated run ends
        /// whether or not data was written.
        /// </summary>
        private static IEnumerator ExtractAfterWorldReady()
        {
            if (extractionStarted) yield break;
            extractionStarted = true;
            for (var attempt = 0; attempt < 180; attempt++)
            {
                if (CanExtract())
                {
                    yield return new WaitForSeconds(4f);
                    Debug.Log("[MuckDataExtractor] Extracting runtime data.");
                    Extract();
                    yield return new WaitForSeconds(1f);
                    Application.Quit();
                    yield break;
                }
                yield return new WaitForSeconds(0.5f);
            }
            Debug.LogWarning("[MuckDataExtractor] Timed out waiting for runtime managers.");
            Application.Quit();
        }

        /// <summary>
        /// All five conditions must hold together. The manager singletons must exist, and the
        /// static GameManager.state must already be the Game state, not just any state after the
        /// lobby.
        /// </summary>
        private static bool CanExtract()
        {
            return ItemManager.Instance != null &&
                   GameLoop.Instance != null &&
                   MobSpawner.Instance != null &&
                   GameManager.instance != null &&
                   GameManager.state == GameManager.GameState.Game;
        }

        /// <summary>
        /// The JSON is written before the summary, and each file is fully overwritten. BuildJson
        /// and BuildSummary each query the scene on their own, so objects are searched for twice.
        /// </summary>
        private static void Extract()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(JsonPath));
            File.WriteAllText(JsonPath, BuildJson());
            File.WriteAllText(SummaryPath, BuildSummary());
            Debug.Log("[MuckDataExtractor] Wrote " + JsonPath);
            Debug.Log("[MuckDataExtractor] Wrote " + SummaryPath);
        }

        /// <summary>
        /// Top-level members are written in a fixed order, one per line at indent level 1. Only
        /// generatedAt is quoted (raw false), as a round-trip "o" UTC timestamp; every other value
        /// is a JSON fragment built by its own method and inserted raw. The final Prop passes comma
        /// false so the object closes without a trailing comma.
        /// </summary>
        private static string BuildJson()
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            Prop(sb, 1, "generatedAt", DateTime.UtcNow.ToString("o"), false);
            Prop(sb, 1, "gameSettings", GameSettingsJson(), true, true);
            Prop(sb, 1, "items", ItemsJson(), true, true);
            Prop(sb, 1, "powerups", PowerupsJson(), true, true);
            Prop(sb, 1, "dropTables", DropTablesJson(), true, true);
            Prop(sb, 1, "lootContainers", LootContainersJson(), true, true);
            Prop(sb, 1, "nightSpawnTable", NightSpawnTableJson(), true, true);
            Prop(sb, 1, "allMobs", AllMobsJson(), true, true);
            Prop(sb, 1, "resourceGenerators", GeneratorObjectsJson(UnityEngine.Object.FindObjectsOfType<ResourceGenerator>()), true, true);
            Prop(sb, 1, "structureSpawners", SpawnerObjectsJson("StructureSpawner", UnityEngine.Object.FindObjectsOfType<StructureSpawner>()), true, true);
            Prop(sb, 1, "caveSpawners", SpawnerObjectsJson("CaveSpawner", UnityEngine.Object.FindObjectsOfType<CaveSpawner>()), true, true);
            Prop(sb, 1, "campSpawners", SpawnerObjectsJson("CampSpawner", UnityEngine.Object.FindObjectsOfType<CampSpawner>()), true, true);
            Prop(sb, 1, "guardianSpawners", SpawnerObjectsJson("GuardianSpawner", UnityEngine.Object.FindObjectsOfType<GuardianSpawner>()), true, true);
            Prop(sb, 1, "billySpawners", SpawnerObjectsJson("BillySpawner", UnityEngine.Object.FindObjectsOfType<BillySpawner>()), true, true);
            Prop(sb, 1, "spawnChestsInLocations", ChestSpawnersJson(UnityEngine.Object.FindObjectsOfType<SpawnChestsInLocations>()), true, true);
            Prop(sb, 1, "spawnPowerupsInLocations", PowerupChestSpawnersJson(UnityEngine.Object.FindObjectsOfType<SpawnPowerupsInLocations>()), true, false);
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Sections are appended in the order called, each method adding its own heading and
        /// trailing blank line. The timestamp here uses local time without a zone, whereas the JSON
        /// timestamp is UTC.
        /// </summary>
        private static string BuildSummary()
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Muck Runtime Data Summary");
            sb.AppendLine();
            sb.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();
            AppendGameSettings(sb);
            AppendNightSpawnTable(sb);
            AppendMobStats(sb);
            AppendPowerups(sb);
            AppendLootContainers(sb);
            AppendWeaponsAndTools(sb);
            AppendDropTables(sb);
            AppendGenerators(sb);
            AppendStructureSpawners(sb);
            return sb.ToString();
        }

        /// <summary>
        /// A fresh GameSettings is built for each value, with only the fourth constructor argument
        /// changing, from 0 to 2, across the easy, normal and gamer keys. The object is written on
        /// a single line, and the last pair passes comma false.
        /// </summary>
        private static string GameSettingsJson()
        {
            var sb = new StringBuilder();
            sb.Append("{");
            AppendJsonPair(sb, "easyBossDay", new GameSettings(0, 0, 0, 0, 3, 1).BossDay(), true);
            AppendJsonPair(sb, "normalBossDay", new GameSettings(0, 0, 0, 1, 3, 1).BossDay(), true);
            AppendJsonPair(sb, "gamerBossDay", new GameSettings(0, 0, 0, 2, 3, 1).BossDay(), true);
            AppendJsonPair(sb, "easyDayLength", new GameSettings(0, 0, 0, 0, 3, 1).DayLength(), true);
            AppendJsonPair(sb, "normalDayLength", new GameSettings(0, 0, 0, 1, 3, 1).DayLength(), true);
            AppendJsonPair(sb, "gamerDayLength", new GameSettings(0, 0, 0, 2, 3, 1).DayLength(), true);
            AppendJsonPair(sb, "easyChestPriceDivisor", new GameSettings(0, 0, 0, 0, 3, 1).GetChestPriceMultiplier(), true);
            AppendJsonPair(sb, "normalChestPriceDivisor", new GameSettings(0, 0, 0, 1, 3, 1).GetChestPriceMultiplier(), true);
            AppendJsonPair(sb, "gamerChestPriceDivisor", new GameSettings(0, 0, 0, 2, 3, 1).GetChestPriceMultiplier(), false);
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Every slot of allScriptableItems produces one object, including null slots, so the JSON
        /// array has the same length and order as the manager's array. A null slot gets its index
        /// as id and zero, false or empty values elsewhere. Each element sits on its own line with
        /// four spaces of indent.
        /// </summary>
        private static string ItemsJson()
        {
            var items = ItemManager.Instance.allScriptableItems ?? new InventoryItem[0];
            var sb = new StringBuilder();
            sb.AppendLine("[");
            for (var i = 0; i < items.Length; i++)
            {
                var item = items[i];
                Indent(sb, 2).Append("{");
                // The fallback id is the slot index. For example, a null at position 7 is written
                // with id 7, unlike the -1 used for null powerups and mobs.
                AppendJsonPair(sb, "id", item == null ? i : item.id, true);
                AppendJsonPair(sb, "name", SafeName(item), true);
                AppendJsonPair(sb, "type", item == null ? "" : item.type.ToString(), true);
                AppendJsonPair(sb, "tag", item == null ? "" : item.tag.ToString(), true);
                AppendJsonPair(sb, "rarity", item == null ? "" : item.rarity.ToString(), true);
                AppendJsonPair(sb, "tier", item == null ? 0 : item.tier, true);
                AppendJsonPair(sb, "maxStack", item == null ? 0 : item.max, true);
                AppendJsonPair(sb, "attackDamage", item == null ? 0 : item.attackDamage, true);
                AppendJsonPair(sb, "resourceDamage", item == null ? 0 : item.resourceDamage, true);
                AppendJsonPair(sb, "attackSpeed", item == null ? 0f : item.attackSpeed, true);
                AppendJsonPair(sb, "attackRange", item == null ? 0f : item.attackRange, true);
                AppendJsonPair(sb, "sharpness", item == null ? 0f : item.sharpness, true);
                AppendJsonPair(sb, "armor", item == null ? 0 : item.armor, true);
                AppendJsonPair(sb, "heal", item == null ? 0f : item.heal, true);
                AppendJsonPair(sb, "hunger", item == null ? 0f : item.hunger, true);
                AppendJsonPair(sb, "stamina", item == null ? 0f : item.stamina, true);
                AppendJsonPair(sb, "craftable", item != null && item.craftable, true);
                AppendJsonPair(sb, "craftAmount", item == null ? 0 : item.craftAmount, true);
                AppendJsonPair(sb, "stationRequirement", SafeName(item == null ? null : item.stationRequirement), true);
                // RequirementsJson and WeaknessesJson return finished JSON arrays, so raw true
                // stops them being quoted as strings. Note that AppendJsonPair takes comma before
                // raw, the reverse of Prop.
                AppendJsonPair(sb, "requirements", RequirementsJson(item), true, true);
                AppendJsonPair(sb, "attackTypes", WeaknessesJson(item == null ? null : item.attackTypes), false, true);
                sb.Append("}");
                if (i < items.Length - 1) sb.Append(",");
                sb.AppendLine();
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Each tier array is written inline on one line. The orange entry passes comma false to
        /// close the object.
        /// </summary>
        private static string PowerupsJson()
        {
            var sb = new StringBuilder();
            sb.Append("{");
            AppendJsonPair(sb, "white", PowerupArrayJson(ItemManager.Instance.powerupsWhite), true, true);
            AppendJsonPair(sb, "blue", PowerupArrayJson(ItemManager.Instance.powerupsBlue), true, true);
            AppendJsonPair(sb, "orange", PowerupArrayJson(ItemManager.Instance.powerupsOrange), false, true);
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// A null array becomes an empty one, and a null entry is written with id -1 and empty
        /// strings.
        /// </summary>
        private static string PowerupArrayJson(Powerup[] powerups)
        {
            powerups = powerups ?? new Powerup[0];
            var sb = new StringBuilder();
            sb.Append("[");
            for (var i = 0; i < powerups.Length; i++)
            {
                var powerup = powerups[i];
                sb.Append("{");
                AppendJsonPair(sb, "id", powerup == null ? -1 : powerup.id, true);
                AppendJsonPair(sb, "name", SafeName(powerup), true);
                AppendJsonPair(sb, "tier", powerup == null ? "" : powerup.tier.ToString(), true);
                // A null description goes through Json(null), which emits the bare token null
                // rather than an empty string.
                AppendJsonPair(sb, "description", powerup == null ? "" : powerup.description, false);
                sb.Append("}");
                if (i < powerups.Length - 1) sb.Append(",");
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// GetLoadedDropTables has already removed nulls, dropped duplicates and sorted by id then
        /// name. The null fallbacks in this loop therefore only guard the element accesses.
        /// </summary>
        private static string DropTablesJson()
        {
            var tables = GetLoadedDropTables();
            var sb = new StringBuilder();
            sb.AppendLine("[");
            for (var i = 0; i < tables.Length; i++)
            {
                var table = tables[i];
                Indent(sb, 2).Append("{");
                AppendJsonPair(sb, "id", table == null ? i : table.id, true);
                AppendJsonPair(sb, "name", SafeName(table), true);
                AppendJsonPair(sb, "dropOne", table != null && table.dropOne, true);
                AppendJsonPair(sb, "loot", LootItemsJson(table), false, true);
                sb.Append("}");
                if (i < tables.Length - 1) sb.Append(",");
                sb.AppendLine();
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Containers arrive sorted by price, then name. The orange keys read the container's gold
        /// field. The chance values are each weight divided by the sum of all three, as computed by
        /// WeightChance.
        /// </summary>
        private static string LootContainersJson()
        {
            var containers = GetLoadedLootContainers();
            var sb = new StringBuilder();
            sb.AppendLine("[");
            for (var i = 0; i < containers.Length; i++)
            {
                var container = containers[i];
                Indent(sb, 2).Append("{");
                AppendJsonPair(sb, "name", SafeName(container), true);
                AppendJsonPair(sb, "basePrice", container == null ? 0 : container.price, true);
                AppendJsonPair(sb, "whiteWeight", container == null ? 0f : container.white, true);
                AppendJsonPair(sb, "blueWeight", container == null ? 0f : container.blue, true);
                AppendJsonPair(sb, "orangeWeight", container == null ? 0f : container.gold, true);
                AppendJsonPair(sb, "whiteChance", WeightChance(container == null ? 0f : container.white, container), true);
                AppendJsonPair(sb, "blueChance", WeightChance(container == null ? 0f : container.blue, container), true);
                AppendJsonPair(sb, "orangeChance", WeightChance(container == null ? 0f : container.gold, container), false);
                sb.Append("}");
                if (i < containers.Length - 1) sb.Append(",");
                sb.AppendLine();
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// A null table or a null loot array yields []. Each row becomes an inline object holding
        /// its item name, amount range and dropChance.
        /// </summary>
        private static string LootItemsJson(LootDrop table)
        {
            var loot = table == null || table.loot == null ? new LootDrop.LootItems[0] : table.loot;
            var sb = new StringBuilder();
            sb.Append("[");
            for (var i = 0; i < loot.Length; i++)
            {
                var row = loot[i];
                sb.Append("{");
                AppendJsonPair(sb, "item", SafeName(row.item), true);
                AppendJsonPair(sb, "amountMin", row.amountMin, true);
                AppendJsonPair(sb, "amountMax", row.amountMax, true);
                AppendJsonPair(sb, "dropChance", row.dropChance, false);
                sb.Append("}");
                if (i < loot.Length - 1) sb.Append(",");
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Rows come straight from GameLoop.Instance.mobs in their stored order. currentWeight is
        /// the value at the moment of extraction, not a fixed setting.
        /// </summary>
        private static string NightSpawnTableJson()
        {
            var mobs = GameLoop.Instance.mobs ?? new GameLoop.MobSpawn[0];
            var sb = new StringBuilder();
            sb.AppendLine("[");
            for (var i = 0; i < mobs.Length; i++)
            {
                var row = mobs[i];
                var mob = row == null ? null : row.mob;
                Indent(sb, 2).Append("{");
                AppendJsonPair(sb, "mob", SafeName(mob), true);
                AppendJsonPair(sb, "dayStart", row == null ? 0 : row.dayStart, true);
                AppendJsonPair(sb, "dayPeak", row == null ? 0 : row.dayPeak, true);
                AppendJsonPair(sb, "maxWeight", row == null ? 0f : row.maxWeight, true);
                AppendJsonPair(sb, "currentWeight", row == null ? 0f : row.currentWeight, true);
                // The full mob stats are nested under each row. A mob present in both this table
                // and allMobs is therefore serialized twice.
                AppendJsonPair(sb, "mobStats", MobTypeJson(mob), false, true);
                sb.Append("}");
                if (i < mobs.Length - 1) sb.Append(",");
                sb.AppendLine();
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Each mob object is produced by MobTypeJson and placed on its own indented line, with
        /// commas between all elements except the last.
        /// </summary>
        private static string AllMobsJson()
        {
            var mobs = MobSpawner.Instance.allMobs ?? new MobType[0];
            var sb = new StringBuilder();
            sb.AppendLine("[");
            for (var i = 0; i < mobs.Length; i++)
            {
                Indent(sb, 2).Append(MobTypeJson(mobs[i]));
                if (i < mobs.Length - 1) sb.Append(",");
                sb.AppendLine();
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// The object is written on one line. A null mob yields id -1, an empty name and behaviour,
        /// false flags, zero numbers and an empty weaknesses array.
        /// </summary>
        private static string MobTypeJson(MobType mob)
        {
            var sb = new StringBuilder();
            sb.Append("{");
            AppendJsonPair(sb, "id", mob == null ? -1 : mob.id, true);
            AppendJsonPair(sb, "name", SafeName(mob), true);
            AppendJsonPair(sb, "behaviour", mob == null ? "" : mob.behaviour.ToString(), true);
            AppendJsonPair(sb, "boss", mob != null && mob.boss, true);
            AppendJsonPair(sb, "ranged", mob != null && mob.ranged, true);
            AppendJsonPair(sb, "speed", mob == null ? 0f : mob.speed, true);
            AppendJsonPair(sb, "spawnTime", mob == null ? 0f : mob.spawnTime, true);
            AppendJsonPair(sb, "rangedCooldown", mob == null ? 0f : mob.rangedCooldown, true);
            AppendJsonPair(sb, "startAttackDistance", mob == null ? 0f : mob.startAttackDistance, true);
            AppendJsonPair(sb, "startRangedAttackDistance", mob == null ? 0f : mob.startRangedAttackDistance, true);
            AppendJsonPair(sb, "maxAttackDistance", mob == null ? 0f : mob.maxAttackDistance, true);
            AppendJsonPair(sb, "defense", mob == null ? 0f : mob.defense, true);
            AppendJsonPair(sb, "sharpDefense", mob == null ? 0f : mob.sharpDefense, true);
            AppendJsonPair(sb, "knockbackThreshold", mob == null ? 0f : mob.knockbackThreshold, true);
            AppendJsonPair(sb, "weaknesses", WeaknessesJson(mob == null ? null : mob.weaknesses), false, true);
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Most generator settings are read by name through reflection, so they can be non-public.
        /// A field that is missing or has an unexpected type comes out as 0 or []. Only worldScale
        /// is read as a normal member.
        /// </summary>
        private static string GeneratorObjectsJson(ResourceGenerator[] generators)
        {
            generators = generators ?? new ResourceGenerator[0];
            var sb = new StringBuilder();
            sb.AppendLine("[");
            for (var i = 0; i < generators.Length; i++)
            {
                var generator = generators[i];
                Indent(sb, 2).Append("{");
                AppendJsonPair(sb, "name", SafeName(generator), true);
                // Each element of resourcePrefabs is expected to carry a "prefab" field and a
                // "weight" field, which WeightedArrayJson reads by name.
                AppendJsonPair(sb, "resourcePrefabs", WeightedArrayJson(GetField(generator, "resourcePrefabs"), "prefab"), true, true);
                AppendJsonPair(sb, "spawnThreshold", GetFieldFloat(generator, "spawnThreshold"), true);
                AppendJsonPair(sb, "minSpawnHeight", GetFieldFloat(generator, "minSpawnHeight"), true);
                AppendJsonPair(sb, "maxSpawnHeight", GetFieldFloat(generator, "maxSpawnHeight"), true);
                AppendJsonPair(sb, "minSpawnAmount", GetFieldInt(generator, "minSpawnAmount"), true);
                // GetFieldInt accepts only a boxed int, so if either field held another numeric
                // type it would be written as 0.
                AppendJsonPair(sb, "randPos", GetFieldInt(generator, "randPos"), true);
                AppendJsonPair(sb, "forceSeedOffset", GetFieldInt(generator, "forceSeedOffset"), true);
                AppendJsonPair(sb, "worldScale", generator == null ? 0f : generator.worldScale, false);
                sb.Append("}");
                if (i < generators.Length - 1) sb.Append(",");
                sb.AppendLine();
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// The parameter is typed as UnityEngine.Object so the five spawner types can share one
        /// writer. Every object gets the same keys, and a type lacking a field reports 0 or [] for
        /// it. typeName is written into each object because the spawner types are not otherwise
        /// told apart here.
        /// </summary>
        private static string SpawnerObjectsJson(string typeName, UnityEngine.Object[] spawners)
        {
            spawners = spawners ?? new UnityEngine.Object[0];
            var sb = new StringBuilder();
            sb.AppendLine("[");
            for (var i = 0; i < spawners.Length; i++)
            {
                var spawner = spawners[i];
                Indent(sb, 2).Append("{");
                AppendJsonPair(sb, "type", typeName, true);
                AppendJsonPair(sb, "name", SafeName(spawner), true);
                AppendJsonPair(sb, "structurePrefabs", WeightedArrayJson(GetField(spawner, "structurePrefabs"), "prefab"), true, true);
                AppendJsonPair(sb, "nShrines", GetFieldInt(spawner, "nShrines"), true);
                AppendJsonPair(sb, "minCaves", GetFieldInt(spawner, "minCaves"), true);
                AppendJsonPair(sb, "maxCaves", GetFieldInt(spawner, "maxCaves"), true);
                // On spawners worldScale is read as a property through GetPropertyFloat, whereas
                // the generator writer reads a worldScale member directly.
                AppendJsonPair(sb, "worldScale", GetPropertyFloat(spawner, "worldScale"), false);
                sb.Append("}");
                if (i < spawners.Length - 1) sb.Append(",");
                sb.AppendLine();
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// positionCount counts the public positions array, with null treated as 0. The loot tables
        /// are read by reflection through ChestLootTablesJson.
        /// </summary>
        private static string ChestSpawnersJson(SpawnChestsInLocations[] spawners)
        {
            spawners = spawners ?? new SpawnChestsInLocations[0];
            var sb = new StringBuilder();
            sb.AppendLine("[");
            for (var i = 0; i < spawners.Length; i++)
            {
                var spawner = spawners[i];
                Indent(sb, 2).Append("{");
                AppendJsonPair(sb, "name", SafeName(spawner), true);
                AppendJsonPair(sb, "positionCount", spawner == null || spawner.positions == null ? 0 : spawner.positions.Length, true);
                AppendJsonPair(sb, "lootTables", ChestLootTablesJson(spawner), false, true);
                sb.Append("}");
                if (i < spawners.Length - 1) sb.Append(",");
                sb.AppendLine();
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// The rows of lootTables name their object field "table" rather than "prefab", so that
        /// name is passed to WeightedArrayJson.
        /// </summary>
        private static string ChestLootTablesJson(SpawnChestsInLocations spawner)
        {
            var values = GetField(spawner, "lootTables");
            return WeightedArrayJson(values, "table");
        }

        /// <summary>
        /// Written like the chest spawners, except that the reflected powerupChests rows hold their
        /// object in a "prefab" field.
        /// </summary>
        private static string PowerupChestSpawnersJson(SpawnPowerupsInLocations[] spawners)
        {
            spawners = spawners ?? new SpawnPowerupsInLocations[0];
            var sb = new StringBuilder();
            sb.AppendLine("[");
            for (var i = 0; i < spawners.Length; i++)
            {
                var spawner = spawners[i];
                Indent(sb, 2).Append("{");
                AppendJsonPair(sb, "name", SafeName(spawner), true);
                AppendJsonPair(sb, "positionCount", spawner == null || spawner.positions == null ? 0 : spawner.positions.Length, true);
                AppendJsonPair(sb, "powerupChests", WeightedArrayJson(GetField(spawner, "powerupChests"), "prefab"), false, true);
                sb.Append("}");
                if (i < spawners.Length - 1) sb.Append(",");
                sb.AppendLine();
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// The element type is unknown at compile time, so the value is handled as a plain Array
        /// and each row is read with GetValue and reflection. A null or non-array value yields
        /// "[]". Each row becomes an inline object of the named field's name and its weight, with
        /// int weights widened to float.
        /// </summary>
        private static string WeightedArrayJson(object arrayObject, string objectFieldName = "prefab")
        {
            var values = arrayObject as Array;
            if (values == null) return "[]";
            var sb = new StringBuilder();
            sb.Append("[");
            for (var i = 0; i < values.Length; i++)
            {
                var row = values.GetValue(i);
                var obj = GetField(row, objectFieldName);
                var weight = GetFieldFloat(row, "weight");
                sb.Append("{");
                AppendJsonPair(sb, "name", SafeName(obj), true);
                AppendJsonPair(sb, "weight", weight, false);
                sb.Append("}");
                if (i < values.Length - 1) sb.Append(",");
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Each requirement becomes an inline object holding its item's name and amount. A null
        /// item or a null requirements array yields [].
        /// </summary>
        private static string RequirementsJson(InventoryItem item)
        {
            var reqs = item == null || item.requirements == null ? new InventoryItem.CraftRequirement[0] : item.requirements;
            var sb = new StringBuilder();
            sb.Append("[");
            for (var i = 0; i < reqs.Length; i++)
            {
                sb.Append("{");
                AppendJsonPair(sb, "item", SafeName(reqs[i].item), true);
                AppendJsonPair(sb, "amount", reqs[i].amount, false);
                sb.Append("}");
                if (i < reqs.Length - 1) sb.Append(",");
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Each weakness is written as a quoted string of its ToString value, in array order. A
        /// null array becomes [].
        /// </summary>
        private static string WeaknessesJson(MobType.Weakness[] weaknesses)
        {
            weaknesses = weaknesses ?? new MobType.Weakness[0];
            var sb = new StringBuilder();
            sb.Append("[");
            for (var i = 0; i < weaknesses.Length; i++)
            {
                sb.Append(Json(weaknesses[i].ToString()));
                if (i < weaknesses.Length - 1) sb.Append(",");
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// The "---:" markers right-align the numeric columns in Markdown. Rows follow the same
        /// difficulty indices 0, 1 and 2 used by GameSettingsJson.
        /// </summary>
        private static void AppendGameSettings(StringBuilder sb)
        {
            sb.AppendLine("## Difficulty Settings");
            sb.AppendLine();
            sb.AppendLine("| Difficulty | Day length | Boss day interval | Chest price divisor |");
            sb.AppendLine("| --- | ---: | ---: | ---: |");
            AppendDifficultyRow(sb, "Easy", 0);
            AppendDifficultyRow(sb, "Normal", 1);
            AppendDifficultyRow(sb, "Gamer", 2);
            sb.AppendLine();
        }

        /// <summary>
        /// The constructor arguments match GameSettingsJson exactly, so the summary table and the
        /// JSON report the same three values for each difficulty.
        /// </summary>
        private static void AppendDifficultyRow(StringBuilder sb, string name, int difficulty)
        {
            var settings = new GameSettings(0, 0, 0, difficulty, 3, 1);
            sb.AppendLine("| " + name + " | " + settings.DayLength() + " | " + settings.BossDay() + " | " + F(settings.GetChestPriceMultiplier()) + " |");
        }

        /// <summary>
        /// Rows come in GameLoop.Instance.mobs order. Mob names pass through SafeCell so that a
        /// pipe character cannot split a table cell.
        /// </summary>
        private static void AppendNightSpawnTable(StringBuilder sb)
        {
            sb.AppendLine("## Runtime Night Spawn Table");
            sb.AppendLine();
            sb.AppendLine("| Mob | Day start | Day peak | Max weight | Current weight at extraction |");
            sb.AppendLine("| --- | ---: | ---: | ---: | ---: |");
            var rows = GameLoop.Instance.mobs ?? new GameLoop.MobSpawn[0];
            foreach (var row in rows)
            {
                sb.AppendLine("| " + SafeCell(SafeName(row.mob)) + " | " + row.dayStart + " | " + row.dayPeak + " | " + F(row.maxWeight) + " | " + F(row.currentWeight) + " |");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// The bool columns are built by string concatenation, so they read True or False, unlike
        /// the lowercase literals in the JSON. Weaknesses are joined with ", " into one cell.
        /// </summary>
        private static void AppendMobStats(StringBuilder sb)
        {
            sb.AppendLine("## Runtime Mob Stats");
            sb.AppendLine();
            sb.AppendLine("| ID | Mob | Behaviour | Boss | Ranged | Speed | Defense | Sharp defense | Weaknesses |");
            sb.AppendLine("| ---: | --- | --- | --- | --- | ---: | ---: | ---: | --- |");
            foreach (var mob in MobSpawner.Instance.allMobs ?? new MobType[0])
            {
                sb.AppendLine("| " + mob.id + " | " + SafeCell(SafeName(mob)) + " | " + mob.behaviour + " | " + mob.boss + " | " + mob.ranged + " | " + F(mob.speed) + " | " + F(mob.defense) + " | " + F(mob.sharpDefense) + " | " + SafeCell(string.Join(", ", (mob.weaknesses ?? new MobType.Weakness[0]).Select(w => w.ToString()).ToArray())) + " |");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Three subsections are written in the order white, blue, orange, each holding its own
        /// table from AppendPowerupTier.
        /// </summary>
        private static void AppendPowerups(StringBuilder sb)
        {
            sb.AppendLine("## Runtime Powerup Lists");
            sb.AppendLine();
            AppendPowerupTier(sb, "White", ItemManager.Instance.powerupsWhite);
            AppendPowerupTier(sb, "Blue", ItemManager.Instance.powerupsBlue);
            AppendPowerupTier(sb, "Orange", ItemManager.Instance.powerupsOrange);
        }

        /// <summary>
        /// Uses the same merged, sorted container list as the JSON. Chances are shown through Pct,
        /// so a fraction of 0.25 appears as "25%".
        /// </summary>
        private static void AppendLootContainers(StringBuilder sb)
        {
            sb.AppendLine("## Runtime Loot Container Odds");
            sb.AppendLine();
            sb.AppendLine("| Object | Base price | White weight | Blue weight | Orange weight | White chance | Blue chance | Orange chance |");
            sb.AppendLine("| --- | ---: | ---: | ---: | ---: | ---: | ---: | ---: |");
            foreach (var container in GetLoadedLootContainers())
            {
                sb.AppendLine("| " + SafeCell(SafeName(container)) + " | " + container.price + " | " + F(container.white) + " | " + F(container.blue) + " | " + F(container.gold) + " | " + Pct(WeightChance(container.white, container)) + " | " + Pct(WeightChance(container.blue, container)) + " | " + Pct(WeightChance(container.gold, container)) + " |");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// A null powerup array still produces the heading and an empty table header. Descriptions
        /// go through SafeCell so line breaks do not end the Markdown row.
        /// </summary>
        private static void AppendPowerupTier(StringBuilder sb, string tier, Powerup[] powerups)
        {
            sb.AppendLine("### " + tier + " Powerups");
            sb.AppendLine();
            sb.AppendLine("| ID | Name | Description |");
            sb.AppendLine("| ---: | --- | --- |");
            foreach (var powerup in powerups ?? new Powerup[0])
            {
                sb.AppendLine("| " + powerup.id + " | " + SafeCell(SafeName(powerup)) + " | " + SafeCell(powerup.description) + " |");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// An item is listed if it passes any one of these tests: type Tool, Weapon, RANGED or
        /// Shield, tag Tool, IsArmour() true, attackDamage above 1, resourceDamage above 1, or
        /// armor above 0. For example, an item of another type with attackDamage 1, resourceDamage
        /// 1, armor 0 and no armour flag is skipped.
        /// </summary>
        private static void AppendWeaponsAndTools(StringBuilder sb)
        {
            sb.AppendLine("## Runtime Item Combat And Crafting Data");
            sb.AppendLine();
            sb.AppendLine("| ID | Item | Type | Tier | Attack | Resource | Speed | Range | Armor | Crafting requirements | Station |");
            sb.AppendLine("| ---: | --- | --- | ---: | ---: | ---: | ---: | ---: | ---: | --- | --- |");
            foreach (var item in ItemManager.Instance.allScriptableItems ?? new InventoryItem[0])
            {
                if (item == null) continue;
                if (item.type != InventoryItem.ItemType.Tool && item.type != InventoryItem.ItemType.Weapon && item.type != InventoryItem.ItemType.RANGED && item.type != InventoryItem.ItemType.Shield && item.tag != InventoryItem.ItemTag.Tool && !item.IsArmour() && item.attackDamage <= 1 && item.resourceDamage <= 1 && item.armor <= 0) continue;
                sb.AppendLine("| " + item.id + " | " + SafeCell(item.name) + " | " + item.type + " | " + item.tier + " | " + item.attackDamage + " | " + item.resourceDamage + " | " + F(item.attackSpeed) + " | " + F(item.attackRange) + " | " + item.armor + " | " + SafeCell(RequirementText(item)) + " | " + SafeCell(SafeName(item.stationRequirement)) + " |");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Each non-null table gets its own heading and table, in the id-then-name order from
        /// GetLoadedDropTables.
        /// </summary>
        private static void AppendDropTables(StringBuilder sb)
        {
            sb.AppendLine("## Runtime Drop Tables");
            sb.AppendLine();
            foreach (var table in GetLoadedDropTables())
            {
                if (table == null) continue;
                sb.AppendLine("### " + SafeName(table));
                sb.AppendLine();
                sb.AppendLine("| Item | Amount min | Amount max | Drop chance |");
                sb.AppendLine("| --- | ---: | ---: | ---: |");
                foreach (var row in table.loot ?? new LootDrop.LootItems[0])
                {
                    // Pct multiplies dropChance by 100, so 0.05 is shown as "5%".
                    sb.AppendLine("| " + SafeCell(SafeName(row.item)) + " | " + row.amountMin + " | " + row.amountMax + " | " + Pct(row.dropChance) + " |");
                }
                sb.AppendLine();
            }
        }

        /// <summary>
        /// Lists the same ResourceGenerator objects as the JSON and reuses the same reflected field
        /// names. Missing fields therefore show as 0, and a missing prefab array adds only a blank
        /// line.
        /// </summary>
        private static void AppendGenerators(StringBuilder sb)
        {
            sb.AppendLine("## Runtime Resource Generators");
            sb.AppendLine();
            var generators = UnityEngine.Object.FindObjectsOfType<ResourceGenerator>() ?? new ResourceGenerator[0];
            foreach (var generator in generators)
            {
                sb.AppendLine("### " + SafeName(generator));
                sb.AppendLine();
                sb.AppendLine("- Spawn threshold: `" + F(GetFieldFloat(generator, "spawnThreshold")) + "`");
                sb.AppendLine("- Height window: `" + F(GetFieldFloat(generator, "minSpawnHeight")) + "` to `" + F(GetFieldFloat(generator, "maxSpawnHeight")) + "`");
                sb.AppendLine("- Minimum spawn amount: `" + GetFieldInt(generator, "minSpawnAmount") + "`");
                sb.AppendLine("- World scale: `" + F(generator.worldScale) + "`");
                sb.AppendLine();
                AppendWeightedTable(sb, GetField(generator, "resourcePrefabs"), "Prefab", "prefab");
            }
        }

        /// <summary>
        /// The summary covers the five structure-style spawner types and SpawnChestsInLocations.
        /// SpawnPowerupsInLocations data appears only in the JSON.
        /// </summary>
        private static void AppendStructureSpawners(StringBuilder sb)
        {
            sb.AppendLine("## Runtime Structure And Chest Spawners");
            sb.AppendLine();
            AppendSpawnerSummary(sb, "StructureSpawner", UnityEngine.Object.FindObjectsOfType<StructureSpawner>());
            AppendSpawnerSummary(sb, "CaveSpawner", UnityEngine.Object.FindObjectsOfType<CaveSpawner>());
            AppendSpawnerSummary(sb, "CampSpawner", UnityEngine.Object.FindObjectsOfType<CampSpawner>());
            AppendSpawnerSummary(sb, "GuardianSpawner", UnityEngine.Object.FindObjectsOfType<GuardianSpawner>());
            AppendSpawnerSummary(sb, "BillySpawner", UnityEngine.Object.FindObjectsOfType<BillySpawner>());
            sb.AppendLine("### SpawnChestsInLocations");
            sb.AppendLine();
            foreach (var spawner in UnityEngine.Object.FindObjectsOfType<SpawnChestsInLocations>() ?? new SpawnChestsInLocations[0])
            {
                sb.AppendLine("- `" + SafeName(spawner) + "` positions: `" + (spawner.positions == null ? 0 : spawner.positions.Length) + "`");
                AppendWeightedTable(sb, GetField(spawner, "lootTables"), "Loot table", "table");
            }
        }

        /// <summary>
        /// Each spawner prints as one bullet, followed by a weight table of its reflected
        /// structurePrefabs. The field names are the same ones SpawnerObjectsJson reads.
        /// </summary>
        private static void AppendSpawnerSummary(StringBuilder sb, string typeName, UnityEngine.Object[] spawners)
        {
            sb.AppendLine("### " + typeName);
            sb.AppendLine();
            foreach (var spawner in spawners ?? new UnityEngine.Object[0])
            {
                sb.AppendLine("- `" + SafeName(spawner) + "` nShrines=`" + GetFieldInt(spawner, "nShrines") + "`, min=`" + GetFieldInt(spawner, "minCaves") + "`, max=`" + GetFieldInt(spawner, "maxCaves") + "`, worldScale=`" + F(GetPropertyFloat(spawner, "worldScale")) + "`");
                AppendWeightedTable(sb, GetField(spawner, "structurePrefabs"), "Prefab", "prefab");
            }
        }

        /// <summary>
        /// A null or empty array adds just one blank line and no header, so a spawner with nothing
        /// to list leaves no empty table behind. Rows read the named object field and "weight" by
        /// reflection, as in WeightedArrayJson.
        /// </summary>
        private static void AppendWeightedTable(StringBuilder sb, object arrayObject, string nameColumn, string objectFieldName = "prefab")
        {
            var values = arrayObject as Array;
            if (values == null || values.Length == 0)
            {
                sb.AppendLine();
                return;
            }
            sb.AppendLine();
            sb.AppendLine("| " + nameColumn + " | Weight |");
            sb.AppendLine("| --- | ---: |");
            for (var i = 0; i < values.Length; i++)
            {
                var row = values.GetValue(i);
                var obj = GetField(row, objectFieldName);
                var weight = GetFieldFloat(row, "weight");
                sb.AppendLine("| " + SafeCell(SafeName(obj)) + " | " + F(weight) + " |");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Requirements with a null entry or null item are skipped. The rest are joined as "amount
        /// name", so an amount of 3 of an item named Rock gives "3 Rock".
        /// </summary>
        private static string RequirementText(InventoryItem item)
        {
            if (item == null || item.requirements == null || item.requirements.Length == 0) return "";
            return string.Join(", ", item.requirements.Where(req => req != null && req.item != null).Select(req => req.amount + " " + req.item.name).ToArray());
        }

        /// <summary>
        /// Tables registered in ItemManager are merged with every LootDrop that
        /// Resources.FindObjectsOfTypeAll returns, which can include assets not referenced by the
        /// manager. Duplicates are dropped by instance ID before sorting. The result is ordered by
        /// id, then name.
        /// </summary>
        private static LootDrop[] GetLoadedDropTables()
        {
            var result = new List<LootDrop>();
            AddUnique(result, ItemManager.Instance == null ? null : ItemManager.Instance.allScriptableDropTables);
            AddUnique(result, Resources.FindObjectsOfTypeAll<LootDrop>());
            return result.Where(table => table != null).OrderBy(table => table.id).ThenBy(table => table.name).ToArray();
        }

        /// <summary>
        /// FindObjectsOfType returns active scene objects, and Resources.FindObjectsOfTypeAll also
        /// returns inactive objects and loaded prefab assets. Merging by instance ID keeps a scene
        /// container from being listed twice. The result is ordered by price, then name.
        /// </summary>
        private static LootContainerInteract[] GetLoadedLootContainers()
        {
            var result = new List<LootContainerInteract>();
            AddUnique(result, UnityEngine.Object.FindObjectsOfType<LootContainerInteract>());
            AddUnique(result, Resources.FindObjectsOfTypeAll<LootContainerInteract>());
            return result.Where(container => container != null).OrderBy(container => container.price).ThenBy(container => container.name).ToArray();
        }

        /// <summary>
        /// The known set is seeded from what target already holds, so repeated calls build one
        /// union. Duplicates inside values are also dropped, and the first occurrence keeps its
        /// place. The null checks use Unity's == operator, so destroyed objects are skipped as
        /// well.
        /// </summary>
        private static void AddUnique<T>(List<T> target, T[] values) where T : UnityEngine.Object
        {
            if (values == null) return;
            var known = new HashSet<int>(target.Where(item => item != null).Select(item => item.GetInstanceID()));
            foreach (var value in values)
            {
                if (value == null || known.Contains(value.GetInstanceID())) continue;
                target.Add(value);
                known.Add(value.GetInstanceID());
            }
        }

        /// <summary>
        /// The chance is the weight divided by the sum of the three weights. For white 10, blue 5
        /// and gold 5, white gives 10 / 20 = 0.5. A zero or negative total returns 0 rather than
        /// dividing.
        /// </summary>
        private static float WeightChance(float weight, LootContainerInteract container)
        {
            if (container == null) return 0f;
            var total = container.white + container.blue + container.gold;
            return total <= 0f ? 0f : weight / total;
        }

        /// <summary>
        /// Looks up an instance field, public or not, on the runtime type of the target. Per .NET
        /// reflection rules, private fields declared only on a base class are not found this way,
        /// and such a lookup returns null like a missing field.
        /// </summary>
        private static object GetField(object target, string name)
        {
            if (target == null) return null;
            var field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field == null ? null : field.GetValue(target);
        }

        /// <summary>
        /// Only a boxed int is accepted. A null target, a missing field or any other type yields 0.
        /// </summary>
        private static int GetFieldInt(object target, string name)
        {
            var value = GetField(target, name);
            return value is int ? (int)value : 0;
        }

        /// <summary>
        /// Accepts a float, or an int widened to float. Anything else, including a double, yields
        /// 0.
        /// </summary>
        private static float GetFieldFloat(object target, string name)
        {
            var value = GetField(target, name);
            if (value is float) return (float)value;
            if (value is int) return (int)value;
            return 0f;
        }

        /// <summary>
        /// Works like GetFieldFloat but reads a property, public or not, through a parameterless
        /// getter. Spawners use it for worldScale.
        /// </summary>
        private static float GetPropertyFloat(object target, string name)
        {
            if (target == null) return 0f;
            var property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var value = property == null ? null : property.GetValue(target, null);
            if (value is float) return (float)value;
            if (value is int) return (int)value;
            return 0f;
        }

        /// <summary>
        /// raw true inserts value as-is for prebuilt JSON; otherwise value is escaped and quoted by
        /// Json. Every call ends its line, which keeps top-level members one per line.
        /// </summary>
        private static void Prop(StringBuilder sb, int indent, string key, string value, bool raw = false, bool comma = true)
        {
            Indent(sb, indent).Append(Json(key)).Append(": ");
            sb.Append(raw ? value : Json(value));
            if (comma) sb.Append(",");
            sb.AppendLine();
        }

        /// <summary>
        /// Unlike Prop, this neither indents nor ends the line, so callers can build whole objects
        /// inline.
        /// </summary>
        private static void AppendJsonPair(StringBuilder sb, string key, string value, bool comma, bool raw = false)
        {
            sb.Append(Json(key)).Append(": ").Append(raw ? value : Json(value));
            if (comma) sb.Append(",");
        }

        /// <summary>
        /// Invariant culture keeps the output free of locale-specific group separators or signs.
        /// </summary>
        private static void AppendJsonPair(StringBuilder sb, string key, int value, bool comma)
        {
            sb.Append(Json(key)).Append(": ").Append(value.ToString(CultureInfo.InvariantCulture));
            if (comma) sb.Append(",");
        }

        /// <summary>
        /// The format "0.#####" keeps up to five decimals and always uses "." as the separator. For
        /// example, 1.5 is written as 1.5, 2 as 2, and 0.123456 as 0.12346.
        /// </summary>
        private static void AppendJsonPair(StringBuilder sb, string key, float value, bool comma)
        {
            sb.Append(Json(key)).Append(": ").Append(value.ToString("0.#####", CultureInfo.InvariantCulture));
            if (comma) sb.Append(",");
        }

        /// <summary>
        /// Lowercase literals are written because bool.ToString gives "True" or "False", which are
        /// not valid JSON.
        /// </summary>
        private static void AppendJsonPair(StringBuilder sb, string key, bool value, bool comma)
        {
            sb.Append(Json(key)).Append(": ").Append(value ? "true" : "false");
            if (comma) sb.Append(",");
        }

        /// <summary>
        /// Each level adds two spaces. The builder is returned so the next Append can be chained.
        /// </summary>
        private static StringBuilder Indent(StringBuilder sb, int level)
        {
            return sb.Append(new string(' ', level * 2));
        }

        /// <summary>
        /// Unity objects report their name; other values, such as plain data or enums, fall back to
        /// ToString. A null becomes an empty string, so callers always get a non-null result.
        /// </summary>
        private static string SafeName(object value)
        {
            if (value == null) return "";
            var unityObject = value as UnityEngine.Object;
            if (unityObject != null) return unityObject.name ?? "";
            return value.ToString();
        }

        /// <summary>
        /// Pipes are escaped and line breaks replaced by spaces so that each value stays inside one
        /// Markdown table cell on one row.
        /// </summary>
        private static string SafeCell(string value)
        {
            return (value ?? "").Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Backslashes are escaped first so that the backslashes added by the later replacements
        /// are not doubled. A null string becomes the bare JSON token null.
        /// </summary>
        private static string Json(string value)
        {
            if (value == null) return "null";
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
        }

        /// <summary>
        /// Used only in the Markdown summary. It keeps up to three decimals with an invariant "."
        /// separator, so 2.5 is shown as "2.5" and 3 as "3".
        /// </summary>
        private static string F(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Expects a fraction and shows up to two decimals. For example, 0.25 is shown as "25%" and
        /// 0.125 as "12.5%".
        /// </summary>
        private static string Pct(float value)
        {
            return (value * 100f).ToString("0.##", CultureInfo.InvariantCulture) + "%";
        }
    }
}

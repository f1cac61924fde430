using System;
using UnityEngine;

namespace AllfathersEye.Records
{
    // What the buildable stone does when read: a press opens the record board at the stone.
    //
    // The stone is a copy of a stock prefab, so the model, collider and build-menu wiring
    // are known to work. Clones of stock prefabs carry their original component scripts,
    // so the ones that would make the copy act like the original are stripped (see Unwanted).
    internal sealed class ChronicleStone : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Stones already in the world run Awake when they spawn. The template built in
        /// EnsurePrefab sits under an inactive holder, so it never runs Awake and never counts as a
        /// spawn.
        /// </summary>
        void Awake()
        {
            ChronicleStonePiece.NoteSpawned();
        }

        public string GetHoverName()
        {
            return Texts.Get("stone.name");
        }

        public string GetHoverText()
        {
            // Localize turns $KEY_Use into the bound use key; the name and the read prompt come
            // from Texts.
            return Localization.instance.Localize(Texts.Get("stone.name") + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Texts.Get("stone.read"));
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        // Holding use is not handled; a single press opens the board.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a plain press opens the board. A press with hold set does nothing and reports
            // that nothing happened.
            if (hold) return false;

            var plugin = AllfathersEyePlugin.Instance;
            // Without the plugin instance, the press reports that nothing happened.
            if (plugin == null) return false;

            plugin.OpenBoard(transform.position);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }

    // The stone, as a build piece. Built once, from a copy of a stock prefab kept under an
    // inactive holder, then registered with the scene, the hammer and the local player.
    internal static class ChronicleStonePiece
    {
        public const string PrefabName = "AllfathersEye_Chronicle";

        private static GameObject _prefab;
        private static GameObject _holder;
        private static bool _complained;
        private static Player _knownTo;
        private static int _costedFor;
        // Components that would make a placed copy stop being inert: PrivateArea is the ward,
        // Vegvisir and Sign are the guard stone's own, and the item stand, station, storage,
        // heat, smelter, map table and door behaviours would answer a question a stone has
        // no business answering.
        private static readonly string[] Unwanted = new[] { "PrivateArea", "Vegvisir", "Sign", "ItemStand", "CraftingStation", "Container", "Fireplace", "Beehive", "Smelter", "MapTable", "Door" };

        // Tried in order when no base prefab is configured or the configured one is missing.
        private static readonly string[] Fallbacks = new[] { "guard_stone", "sign", "itemstand", "piece_maypole" };

        // ---------------------------- area ----------------------------

        private static float _spawnedAt = -1000f;

        public static void NoteSpawned()
        {
            // Unscaled time, so a paused game or a changed time scale does not stretch the window.
            _spawnedAt = Time.unscaledTime;
        }

        // True for a little while after a stone has spawned.
        public static bool JustPlaced(float within)
        {
            // _spawnedAt starts at -1000, so before any spawn the gap is over 1000 s. At 5 s after
            // launch it is 1005, and JustPlaced(2) is false.
            return Time.unscaledTime - _spawnedAt <= within;
        }

        public static bool Exists { get { return _prefab != null; } }

        // ---------------------------- tick ----------------------------

        public static void Tick()
        {
            if (!ModConfig.StoneEnabled.Value) return;

            // EnsurePrefab comes first because every later step returns early while there is no
            // prefab. Each step checks its own state, so running on every tick only does work when
            // something is missing.
            try
            {
                EnsurePrefab();
                EnsureCost();
                EnsureInScene();
                EnsureInBuildMenu();
                EnsureKnown();
            }
            catch (Exception err)
            {
                if (_complained) return; // once is informative, every tick is log spam
                _complained = true;
                AllfathersEyePlugin.Log.LogError("Could not set up the chronicle stone: " + err);
            }
        }

        // Lets a failure be reported again and makes the stone known to the player anew.
        public static void Reset()
        {
            _complained = false;
            _knownTo = null;
        }

        // ------------------------ prefab ------------------------

        static void EnsurePrefab()
        {
            // Built once per run. The holder survives scene loads, so the same template serves
            // every world.
            if (_prefab != null) return;

            var scene = ZNetScene.instance;
            // Outside a world this returns, and a later tick tries again.
            if (scene == null) return; // not in a world yet

            var basePrefab = FindBase(scene);
            if (basePrefab == null) return;

            if (_holder == null)
            {
                _holder = new GameObject("AllfathersEye_PrefabHolder");
                // The holder is made inactive before anything is cloned under it, so the clone's
                // scripts never wake on the template.
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            var clone = UnityEngine.Object.Instantiate(basePrefab, _holder.transform);
            clone.name = PrefabName;

            // Strip runs before ZNetView, ChronicleStone and Piece are ensured, and none of those
            // names are in Unwanted, so they survive.
            Strip(clone);

            var net = clone.GetComponent<ZNetView>();
            if (net == null) net = clone.AddComponent<ZNetView>();
            net.m_persistent = true;

            if (clone.GetComponent<ChronicleStone>() == null) clone.AddComponent<ChronicleStone>();

            var piece = clone.GetComponent<Piece>();
            if (piece == null) piece = clone.AddComponent<Piece>();
            piece.m_name = Texts.Get("stone.name");
            piece.m_description = Texts.Get("stone.description");
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_enabled = true;
            piece.m_groundPiece = true;
            piece.m_allowedInDungeons = true;
            piece.m_craftingStation = null;
            // _costedFor is still 0 here, and the clamp never yields 0, so the first EnsureCost
            // rebuilds the cost once more and records the value.
            piece.m_resources = Cost();

            // A piece with no icon drops out of the build menu, so borrow the base's.
            if (piece.m_icon == null)
            {
                var basePiece = basePrefab.GetComponent<Piece>();
                if (basePiece != null) piece.m_icon = basePiece.m_icon;
            }

            _prefab = clone;

            AllfathersEyePlugin.Log.LogInfo("Chronicle stone built from " + basePrefab.name + ".");
        }

        static GameObject FindBase(ZNetScene scene)
        {
            // A null setting counts as empty, and surrounding spaces are ignored.
            string wanted = (ModConfig.StoneBasePrefab.Value ?? "").Trim();
            if (wanted.Length > 0)
            {
                var named = scene.GetPrefab(wanted);
                if (named != null) return named;
                AllfathersEyePlugin.Log.LogWarning("No prefab named '" + wanted + "' - falling back. Set 13 - Chronicle / BasePrefab to one that exists.");
            }

            // The first fallback that exists wins, in the listed order.
            foreach (var name in Fallbacks)
            {
                var found = scene.GetPrefab(name);
                if (found != null) return found;
            }

            return null;
        }

        static void Strip(GameObject clone)
        {
            // This must include inactive objects. Under the inactive holder, the whole clone is
            // inactive in the hierarchy and would otherwise be skipped.
            var components = clone.GetComponentsInChildren<Component>(true);
            string removed = "";
            foreach (var component in components)
            {
                // Unity reports missing scripts and destroyed components as null.
                if (component == null) continue;

                // Matching is on the exact short type name, ordinal and case-sensitive, whatever
                // the namespace.
                string name = component.GetType().Name;
                for (int i = 0; i < Unwanted.Length; i++)
                {
                    if (!string.Equals(name, Unwanted[i], StringComparison.Ordinal)) continue;
                    UnityEngine.Object.DestroyImmediate(component);
                    removed += string.IsNullOrEmpty(removed) ? name : ", " + name;
                    break;
                }
            }

            AllfathersEyePlugin.Log.LogInfo(removed.Length > 0 ? "Chronicle stone: removed " + removed + " from the copy." : "Chronicle stone: nothing needed removing from the copy.");
        }

        // ------------------------ cost ------------------------

        // Rebuilt whenever the setting changes, so the tooltip and the "you need N" prompt
        // always match what building will actually charge. The icon survives because
        // the requirements are replaced, never the whole Piece.
        static void EnsureCost()
        {
            if (_prefab == null) return;

            // The setting is clamped to 1..999. 0 becomes 1 and 5000 becomes 999.
            int wanted = Mathf.Clamp(ModConfig.StoneCost.Value, 1, 999);
            // Only a change in the clamped value rebuilds. Moving the setting from 1000 to 2000
            // does nothing.
            if (wanted == _costedFor) return;

            var piece = _prefab.GetComponent<Piece>();
            if (piece == null) return;

            _costedFor = wanted;
            piece.m_resources = Cost();
        }

        static Piece.Requirement[] Cost()
        {
            // This uses the same clamp as EnsureCost, so the amount charged matches _costedFor.
            int amount = Mathf.Clamp(ModConfig.StoneCost.Value, 1, 999);
            var item = Resolve("Stone");

            // If the item cannot be found, no requirement at all.
            if (item == null) return new Piece.Requirement[0];

            var itemDrop = item.GetComponent<ItemDrop>();
            if (itemDrop == null) return new Piece.Requirement[0];

            return new[]
            {
                new Piece.Requirement
                {
                    m_resItem = itemDrop,
                    m_amount = amount,
                    m_recover = true
                }
            };
        }

        static GameObject Resolve(string name)
        {
            var odb = ObjectDB.instance;
            // ObjectDB is tried first, then the scene's prefabs. Outside a world both can be null.
            var item = odb != null ? odb.GetItemPrefab(name) : null;
            if (item != null) return item;

            var scene = ZNetScene.instance;
            return scene != null ? scene.GetPrefab(name) : null;
        }

        // ------------------- scene / menu -------------------

        // A Piece placed into the world must be findable by ZNetScene (by name hash for
        // loading, and it spawns from the scene's prefab list).
        static void EnsureInScene()
        {
            if (_prefab == null) return;

            var scene = ZNetScene.instance;
            if (scene == null || scene.m_namedPrefabs == null) return;

            // The stable hash gives the same value on every run and machine, which
            // string.GetHashCode does not promise.
            int hash = PrefabName.GetStableHashCode();
            // Each world's ZNetScene starts without the stone, so it is registered again for every
            // world entered.
            if (scene.m_namedPrefabs.ContainsKey(hash)) return;

            scene.m_namedPrefabs[hash] = _prefab;
            // The prefab list is checked separately, so a second entry is never added.
            if (scene.m_prefabs != null && !scene.m_prefabs.Contains(_prefab)) scene.m_prefabs.Add(_prefab);
        }

        // What puts the stone on the hammer's list. Done with the hammer, not a panel,
        // because that is where this game keeps everything it can build.
        static void EnsureInBuildMenu()
        {
            if (_prefab == null) return;

            var table = HammerPieces();
            if (table == null) return;
            if (table.m_pieces == null) return;

            // Contains compares by reference against this run's single template.
            if (table.m_pieces.Contains(_prefab)) return;

            table.m_pieces.Add(_prefab);
            AllfathersEyePlugin.Log.LogInfo("Chronicle stone added to the hammer's build menu.");
        }

        // Adding to m_pieces alone leaves it off this character's menu, whose list comes from
        // the pieces the character knows. Done once per character, and again after a Reset.
        static void EnsureKnown()
        {
            if (_prefab == null) return;

            var player = Player.m_localPlayer;
            // With no local player, _knownTo is cleared, so the next character is taught the piece
            // again.
            if (player == null) { _knownTo = null; return; }
            // This is a reference comparison. A new Player instance counts as a new character.
            if (_knownTo == player) return; // nothing new has been learned

            var piece = _prefab.GetComponent<Piece>();
            if (piece == null) return;

            player.AddKnownPiece(piece);
            player.UpdateAvailablePiecesList();
            _knownTo = player;
            AllfathersEyePlugin.Log.LogInfo("Chronicle stone is known to " + player.GetPlayerName() + " and the build menu was refreshed.");
        }

        // -------------------- introspection --------------------

        public static string Describe()
        {
            if (!ModConfig.StoneEnabled.Value) return "13 - Chronicle / BuildableStone is off.";
            if (_prefab == null) return "No prefab yet - the base object was not found. Check BasePrefab.";

            var piece = _prefab.GetComponent<Piece>();
            var table = HammerPieces();

            // These values are recomputed live, so they show what is registered right now, not
            // what the Ensure steps last did.
            bool inScene = ZNetScene.instance != null && ZNetScene.instance.m_namedPrefabs != null && ZNetScene.instance.m_namedPrefabs.ContainsKey(PrefabName.GetStableHashCode());
            bool inMenu = table != null && table.m_pieces != null && table.m_pieces.Contains(_prefab);
            bool shown = table != null && table.m_availablePieces != null && piece != null && Contains(table, piece);

            return "prefab: yes" +
                   " | in scene: " + Yes(inScene) +
                   " | in hammer list: " + Yes(inMenu) +
                   " | shown in menu: " + Yes(shown) +
                   " | known: " + Yes(_knownTo != null) +
                   " | category: " + (piece != null ? piece.m_category.ToString() : "-") +
                   " | icon: " + Yes(piece != null && piece.m_icon != null) +
                   " | cost: " + (piece != null && piece.m_resources != null ? piece.m_resources.Length.ToString() : "0") + " requirement(s)";
        }

        static bool Contains(PieceTable table, Piece piece)
        {
            foreach (var candidate in table.m_availablePieces)
            {
                // m_availablePieces holds one list per category, so each list is searched in turn.
                if (candidate.Contains(piece)) return true;
            }
            return false;
        }

        static string Yes(bool value)
        {
            return value ? "yes" : "NO";
        }

        // -------------------- helpers --------------------

        static PieceTable HammerPieces()
        {
            var hammer = Resolve("Hammer");
            if (hammer == null) return null;

            var item = hammer.GetComponent<ItemDrop>();
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) return null;

            return item.m_itemData.m_shared.m_buildPieces;
        }
    }
}

/*
 * Keeps the hero's gear: a list of owned items, six equipped slots, and the boss chest that hands
 * out new items. A raid starts with BeginRaid, which builds one chest near the boss room holding
 * one pending item. HoldVictory unlocks the chest once the boss is dead, CollectNearby opens it
 * when the hero stands close, and ClaimLoot moves the item into the list and runs the stored
 * victory callback. Equip toggles an item in its slot, sends the summed stat bonuses to
 * world.Progress and rebuilds the worn shapes. OnGUI draws either the loot panel or the inventory,
 * and Capture and Restore save and load the gear by list index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gluttony.Raid
{
    public sealed class RaidInventory : MonoBehaviour
    {
        private readonly List<RaidGearItem> items = new List<RaidGearItem>();
        /// <summary>
        /// Indexed by (int)RaidGearSlot, one entry per slot; null means the slot is empty. The
        /// loops, Capture and Restore all assume six slots.
        /// </summary>
        private readonly RaidGearItem[] equipped = new RaidGearItem[6];
        /// <summary>
        /// caches and cacheItems are parallel lists: the item at index i belongs to the chest at
        /// index i, so both are always added to and removed from together.
        /// </summary>
        private readonly List<GameObject> caches = new List<GameObject>();
        private readonly List<RaidGearItem> cacheItems = new List<RaidGearItem>();
        /// <summary>
        /// Shapes made by RebuildClothing, kept so the next rebuild and OnDestroy can destroy them.
        /// </summary>
        private readonly List<GameObject> visuals = new List<GameObject>();
        private RaidPrototype world;
        private Material wood;
        private Material clothing;
        private Material metal;
        /// <summary>
        /// Set by Open when the world was paused, so Close knows to call TogglePause again.
        /// </summary>
        private bool returnToPause;
        private Action afterLoot;
        private Transform lid;
        private Vector2 scroll;
        /// <summary>
        /// Index into caches/cacheItems of the chest whose loot panel is showing; -1 when none is
        /// open.
        /// </summary>
        private int lootIndex = -1;
        public bool Visible { get; private set; }
        public bool ChestUnlocked { get; private set; }
        public bool LootVisible { get; private set; }
        public bool BlocksControls => Visible || LootVisible;
        public bool Unlocked => world.Progress.IsGhoul;
        public int ItemCount => items.Count;
        public int CacheCount => caches.Count;
        /// <summary>
        /// Null both when there are no chests and when the first chest object has been destroyed.
        /// </summary>
        public Vector3? FirstCachePosition => caches.Count > 0 && caches[0] != null ? (Vector3?)caches[0].transform.position : null;
        public RaidGearItem Equipped(RaidGearSlot slot) => equipped[(int)slot];
        /// <summary>
        /// Maps a slot to its label; any value not listed falls to the last label.
        /// </summary>
        public static string SlotName(RaidGearSlot slot)
        {
            switch (slot)
            {
                case RaidGearSlot.Gloves: return "Перчатки";
                case RaidGearSlot.Boots: return "Ботинки";
                case RaidGearSlot.Pants: return "Штаны";
                case RaidGearSlot.Body: return "Тело";
                case RaidGearSlot.Ring: return "Кольцо";
                default: return "Бижутерия";
            }
        }

        public void Initialize(RaidPrototype raid) => world = raid;

        /// <summary>
        /// Refuses to open before Unlocked, when the hero is dead or when controls are locked. If
        /// the world is paused, TogglePause is called here and again in Close, so the pause state
        /// is restored on closing.
        /// </summary>
        public bool Open()
        {
            if (!Unlocked || world.Dead || world.ControlsLocked) return false;
            returnToPause = world.Paused;
            if (returnToPause) world.TogglePause();
            Visible = true;
            return true;
        }

        public void Close()
        {
            LootVisible = false;
            Visible = false;
            if (returnToPause)
            {
                returnToPause = false;
                world.TogglePause();
            }
        }

        public bool Add(RaidGearItem item)
        {
            // In a player build, only the item in the chest whose loot panel is open is accepted,
            // matched by reference. Debug builds and the editor accept any non-null item.
            bool chestLoot = LootVisible && lootIndex >= 0 && lootIndex < cacheItems.Count && ReferenceEquals(item, cacheItems[lootIndex]);
            if (!Unlocked || item == null || (!Debug.isDebugBuild && !Application.isEditor && !chestLoot)) return false;
            items.Add(item);
            return true;
        }

        public bool Equip(int index)
        {
            // Only works at home, so gear can't change during a raid; the inventory GUI also
            // disables its buttons away from home.
            if (!Unlocked || !world.Opening.AtHome || index < 0 || index >= items.Count) return false;
            RaidGearItem item = items[index];
            // Pressing an item that is already in its slot takes it off. Any other item replaces
            // whatever that slot held, since each slot holds one item.
            equipped[(int)item.Slot] = ReferenceEquals(equipped[(int)item.Slot], item) ? null : item;
            // Bonuses are summed again over all six slots, not adjusted by the difference. For
            // example, boots with Strength 2 plus a ring with Strength 1 give SetGearBonuses(3,
            // …), and ClampHealth then runs because maximum health may have dropped.
            int strength = 0, dexterity = 0, intellect = 0;
            foreach (RaidGearItem gear in equipped)
                if (gear != null) { strength += gear.Strength; dexterity += gear.Dexterity; intellect += gear.Intellect; }
            world.Progress.SetGearBonuses(strength, dexterity, intellect);
            world.ClampHealth();
            RebuildClothing();
            return true;
        }

        private void RebuildClothing()
        {
            // Old shapes are destroyed first, so equipping several times never stacks duplicate
            // clothing.
            foreach (GameObject visual in visuals)
                if (visual != null) Destroy(visual);
            visuals.Clear();
            // Both materials are made the first time they are needed and reused afterwards;
            // OnDestroy releases them.
            if (clothing == null) clothing = new Material(world.SurfaceShader) { name = "Одежда героя", color = new Color(0.27f, 0.24f, 0.17f) };
            if (metal == null) metal = new Material(world.SurfaceShader) { name = "Украшения героя", color = new Color(0.72f, 0.54f, 0.21f) };
            if (equipped[(int)RaidGearSlot.Body] != null)
                Wear("Надетая куртка", world.AvatarRoot, new Vector3(0f, 1.23f, 0.025f), new Vector3(0.64f, 0.57f, 0.46f), clothing);
            // Pants and boots are added once per leg, so each of these slots makes two shapes.
            foreach (Transform leg in new[] { world.LeftLeg, world.RightLeg })
            {
                if (equipped[(int)RaidGearSlot.Pants] != null)
                    Wear("Надетые штаны", leg, new Vector3(0f, -0.19f, 0.08f), new Vector3(0.24f, 0.43f, 0.25f), clothing);
                if (equipped[(int)RaidGearSlot.Boots] != null)
                    Wear("Надетый ботинок", leg, new Vector3(0f, -0.74f, 0.13f), new Vector3(0.25f, 0.22f, 0.44f), clothing);
            }
            if (equipped[(int)RaidGearSlot.Gloves] != null)
            {
                Wear("Левая перчатка", world.AvatarRoot, new Vector3(-0.56f, 0.485f, 0.265f), new Vector3(0.17f, 0.22f, 0.12f), clothing, PrimitiveType.Sphere);
                Wear("Правая перчатка", world.AvatarRoot, new Vector3(0.52f, 0.845f, 0.325f), new Vector3(0.17f, 0.22f, 0.12f), clothing, PrimitiveType.Sphere);
            }
            if (equipped[(int)RaidGearSlot.Ring] != null)
                Wear("Надетое обычное кольцо", world.AvatarRoot, new Vector3(0.56f, 0.78f, 0.36f), Vector3.one * 0.055f, metal, PrimitiveType.Sphere);
            if (equipped[(int)RaidGearSlot.Jewelry] != null)
                Wear("Надетая подвеска", world.AvatarRoot, new Vector3(0f, 1.36f, 0.26f), new Vector3(0.09f, 0.09f, 0.055f), metal, PrimitiveType.Sphere);
        }

        private void Wear(string name, Transform parent, Vector3 position, Vector3 size, Material material, PrimitiveType type = PrimitiveType.Cube)
        {
            // Shape's GameObject is kept in visuals so the next rebuild can remove it.
            visuals.Add(world.Shape(name, type, parent, position, size, material, false));
        }

        public void BeginRaid()
        {
            // Leftovers from the previous raid are removed before the unlock check, so a locked
            // inventory also ends up with no chest.
            ClearCaches();
            if (!Unlocked) return;
            wood = new Material(world.SurfaceShader) { name = "Сундук босса", color = new Color(0.37f, 0.25f, 0.13f) };
            GameObject cache = new GameObject("Сундук босса");
            cache.transform.SetParent(world.transform, false);
            // The chest stands 5 units to one side and 1 unit forward of the boss room's center.
            cache.transform.position = world.Dungeon.BossRoomCenter + new Vector3(-5f, 0f, 1f);
            world.Shape("Корпус сундука", PrimitiveType.Cube, cache.transform, new Vector3(0f, 0.35f, 0f), new Vector3(1.4f, 0.7f, 0.85f), wood, false);
            lid = new GameObject("Крышка сундука").transform;
            lid.SetParent(cache.transform, false);
            // The lid's pivot sits at the chest's back edge and its box is offset back toward the
            // front, so rotating lid in CollectNearby swings it open like a hinge.
            lid.localPosition = new Vector3(0f, 0.72f, 0.42f);
            world.Shape("Крышка", PrimitiveType.Cube, lid, new Vector3(0f, 0.04f, -0.42f), new Vector3(1.45f, 0.15f, 0.9f), wood, false);
            caches.Add(cache);
            // The slot is derived from the expedition Id and Seed. The +6 and second % 6 keep it
            // in 0..5 even when Seed % 6 is negative: Id 4 and Seed -7 give 4 + (-1) = 3, then (3
            // + 6) % 6 = 3. The tier is CurrentLevel / 5 with a floor of 1, so level 12 gives 2
            // and level 3 gives 1.
            cacheItems.Add(new RaidGearItem((RaidGearSlot)(((world.Expeditions.Current.Id + world.Expeditions.Seed % 6) % 6 + 6) % 6), Mathf.Max(1, world.Expeditions.CurrentLevel / 5)));
        }
        public bool HoldVictory(Action completed)
        {
            // Needs a chest and a boss that is present but no longer alive. The callback is stored
            // and only runs after ClaimLoot, so the victory flow waits until the loot is taken.
            if (!Unlocked || caches.Count == 0 || world.Boss == null || world.Boss.Alive) return false;
            ChestUnlocked = true;
            afterLoot = completed;
            if (wood != null) wood.color = new Color(0.55f, 0.38f, 0.16f);
            return true;
        }
        public Vector3? NearestCache
        {
            get
            {
                if (!Unlocked) return null;
                foreach (GameObject cache in caches)
                    if (cache != null && Vector3.Distance(cache.transform.position, world.Hero.position) < 2.5f) return cache.transform.position;
                return null;
            }
        }

        public bool CollectNearby()
        {
            // The chest opens only after HoldVictory, with the boss dead and the hero alive,
            // unpaused and free to move.
            if (!Unlocked || !ChestUnlocked || world.Boss == null || world.Boss.Alive || world.Dead || world.Paused || world.ControlsLocked) return false;
            for (int i = 0; i < caches.Count; i++)
            {
                if (caches[i] == null || Vector3.Distance(caches[i].transform.position, world.Hero.position) >= 2.5f) continue;
                lootIndex = i;
                LootVisible = true;
                // Tilts the lid back 110 degrees around its hinge.
                if (lid != null) lid.localRotation = Quaternion.Euler(-110f, 0f, 0f);
                return true;
            }
            return false;
        }
        public bool ClaimLoot()
        {
            // Add can still refuse the item, for example when the inventory is locked; the chest
            // then stays in place with the panel open.
            if (!LootVisible || world.Paused || lootIndex < 0 || lootIndex >= cacheItems.Count || !Add(cacheItems[lootIndex])) return false;
            Destroy(caches[lootIndex]);
            caches.RemoveAt(lootIndex);
            cacheItems.RemoveAt(lootIndex);
            LootVisible = false;
            lootIndex = -1;
            // The callback is cleared before it is invoked, so a claim made from inside the
            // callback can't run it twice.
            Action callback = afterLoot;
            afterLoot = null;
            callback?.Invoke();
            return true;
        }

        public void ClearCaches()
        {
            // Resets all loot state. lid is dropped because its chest is about to be destroyed.
            ChestUnlocked = false;
            LootVisible = false;
            lootIndex = -1;
            afterLoot = null;
            lid = null;
            foreach (GameObject cache in caches)
                if (cache != null) Destroy(cache);
            caches.Clear();
            cacheItems.Clear();
            // wood is a material made in BeginRaid, so it is destroyed here rather than left
            // behind.
            if (wood != null) Destroy(wood);
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.I))
            {
                if (BlocksControls) Close(); else Open();
            }
        }

        private void DrawLoot()
        {
            Matrix4x4 old = GUI.matrix;
            // All GUI coordinates are laid out for a 1440×810 canvas and stretched to the actual
            // screen; the matrix is restored at the end.
            GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1440f, Screen.height / 810f, 1f));
            GUI.color = new Color(0.025f, 0.035f, 0.04f, 0.97f);
            GUI.DrawTexture(new Rect(350f, 220f, 740f, 390f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUIStyle text = new GUIStyle(GUI.skin.label) { fontSize = 25, wordWrap = true };
            text.normal.textColor = new Color(0.94f, 0.91f, 0.8f);
            // Only drawn while LootVisible, which CollectNearby sets only after it has checked
            // that lootIndex is in range.
            RaidGearItem item = cacheItems[lootIndex];
            GUI.Label(new Rect(390f, 250f, 660f, 55f), "СУНДУК БОССА", text);
            GUI.Label(new Rect(390f, 325f, 660f, 110f), item.Name + "\n" + item.Bonuses, text);
            if (GUI.Button(new Rect(535f, 490f, 370f, 65f), "Забрать и вернуться", new GUIStyle(GUI.skin.button) { fontSize = 23 })) ClaimLoot();
            GUI.matrix = old;
        }

        private void OnGUI()
        {
            // Cinematics and the Security panel take priority, and the loot panel takes priority
            // over the inventory.
            if (world != null && world.CinematicVisible) return;
            if (world != null && world.Security != null && world.Security.Visible) return;
            if (LootVisible) { DrawLoot(); return; }
            if (!Visible) return;
            Matrix4x4 original = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1440f, Screen.height / 810f, 1f));
            GUI.color = new Color(0.01f, 0.02f, 0.025f, 0.94f);
            GUI.DrawTexture(new Rect(100f, 65f, 1240f, 680f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUIStyle text = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true };
            text.normal.textColor = new Color(0.93f, 0.9f, 0.79f);
            GUIStyle button = new GUIStyle(GUI.skin.button) { fontSize = 19 };
            GUI.Label(new Rect(130f, 85f, 1000f, 40f), "ИНВЕНТАРЬ · " + items.Count + " вещей", new GUIStyle(text) { fontSize = 28, fontStyle = FontStyle.Bold });
            // Each row is 90 units tall, and the content is never shorter than the 500 unit view;
            // 8 items give 720 units and make the view scroll.
            scroll = GUI.BeginScrollView(new Rect(130f, 150f, 735f, 500f), scroll, new Rect(0f, 0f, 700f, Mathf.Max(500, items.Count * 90)));
            if (items.Count == 0) GUI.Label(new Rect(0f, 0f, 660f, 85f), "Вещей пока нет. После победы над боссом открой сундук.", text);
            for (int i = 0; i < items.Count; i++)
            {
                RaidGearItem item = items[i];
                float y = i * 90f;
                GUI.Label(new Rect(0f, y, 500f, 30f), item.Name, text);
                GUI.Label(new Rect(0f, y + 30f, 500f, 45f), item.Bonuses, new GUIStyle(text) { fontSize = 16 });
                bool old = GUI.enabled;
                // The button is disabled away from home. The previous GUI.enabled is restored
                // after each row, so rows never affect each other.
                GUI.enabled = old && world.Opening.AtHome;
                if (GUI.Button(new Rect(520f, y + 5f, 155f, 50f), ReferenceEquals(equipped[(int)item.Slot], item) ? "Снять" : "Надеть", button)) Equip(i);
                GUI.enabled = old;
            }
            GUI.EndScrollView();
            for (int i = 0; i < 6; i++)
                GUI.Label(new Rect(910f, 150f + i * 60f, 385f, 55f), SlotName((RaidGearSlot)i) + ": " + (equipped[i]?.Name ?? "Пусто"), text);
            GUI.Label(new Rect(910f, 530f, 385f, 100f), "Уникальные предметы:\n" + (world.Progress.HasKingsRing ? "Перстень короля — отдельный предмет" : "Нет"), text);
            GUI.Label(new Rect(130f, 665f, 700f, 45f), "Надевать и снимать вещи можно в поселении.", text);
            if (GUI.Button(new Rect(1030f, 660f, 270f, 55f), "Закрыть", button)) Close();
            GUI.matrix = original;
        }

        private void OnDestroy()
        {
            // Destroys the chest and its material, then the worn shapes and the two lazily made
            // materials.
            ClearCaches();
            foreach (GameObject visual in visuals)
                if (visual != null) Destroy(visual);
            if (clothing != null) Destroy(clothing);
            if (metal != null) Destroy(metal);
        }

        public void Capture(RaidSessionData data)
        {
            data.items = new RaidGearData[items.Count];
            data.equipped = new int[6];
            for (int i = 0; i < items.Count; i++) data.items[i] = new RaidGearData { slot = (int)items[i].Slot, tier = items[i].Tier };
            for (int i = 0; i < 6; i++)
            {
                // Equipped items are saved as positions in items; an equipped item missing from
                // the list throws instead of being silently dropped.
                data.equipped[i] = equipped[i] == null ? -1 : items.IndexOf(equipped[i]);
                if (equipped[i] != null && data.equipped[i] < 0) throw new InvalidOperationException("Unowned equipment");
            }
        }
        public void Restore(RaidSessionData data)
        {
            items.Clear();
            // Items are rebuilt only from slot and tier, so equipped entries must point into this
            // new list by index, as Capture wrote them.
            foreach (RaidGearData gear in data.items) items.Add(new RaidGearItem((RaidGearSlot)gear.slot, gear.tier));
            int strength = 0, dexterity = 0, intellect = 0;
            for (int i = 0; i < 6; i++)
            {
                equipped[i] = data.equipped[i] < 0 ? null : items[data.equipped[i]];
                RaidGearItem gear = equipped[i];
                if (gear != null) { strength += gear.Strength; dexterity += gear.Dexterity; intellect += gear.Intellect; }
            }
            world.Progress.SetGearBonuses(strength, dexterity, intellect);
            // Stat bonuses are applied even when the inventory is locked, but clothing is only
            // rebuilt when it is unlocked.
            if (Unlocked) RebuildClothing();
        }
    }
}

/*
 * Runs a home settlement laid out on a fixed placement grid. The player opens the grid, picks a
 * 2×2 cell area with the mouse, and starts one construction project, either a tent or a food
 * block. Wood, stone and food are taken from stock when there is enough. Each successful raid
 * return, routed through OnSuccessfulRaidReturn, adds resources, moves the active project forward
 * by one raid and may recruit residents. Finishing a project raises a building's level, which
 * drives housing capacity, worker allocation and the primitive-shape models. Initialize must run
 * first, because nearly every member reads the shared world reference.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gluttony.Raid
{
    public sealed class RaidSettlement : MonoBehaviour
    {
        /// <summary>
        /// Each cell is CellSize units wide, so the 30×26 grid spans 60×52 units. New placements
        /// cover Footprint×Footprint cells. WoodCost and StoneCost price only a new tent, and
        /// RequiredRaids is the raid target for every project except tent upgrades.
        /// </summary>
        public const int CellSize = 2, Columns = 30, Rows = 26, Footprint = 2, RequiredRaids = 3, WoodCost = 12, StoneCost = 6;
        RaidPrototype world;
        /// <summary>
        /// List order matters: Active returns the first unfinished entry, and UpgradeTent and
        /// UpgradeFoodBlock address buildings by index.
        /// </summary>
        readonly List<RaidBuilding> buildings = new List<RaidBuilding>();
        /// <summary>
        /// Cache filled by Mat and looked up by material name; OnDestroy destroys every entry.
        /// </summary>
        readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// One root object per building, all destroyed and recreated together by RebuildModels.
        /// </summary>
        readonly List<GameObject> models = new List<GameObject>();
        /// <summary>
        /// Exist only while selecting; Open creates them and Close destroys them.
        /// </summary>
        GameObject grid, preview;
        Material previewMaterial;
        /// <summary>
        /// Lower-left cell of the footprint currently under the cursor.
        /// </summary>
        int chosenX, chosenZ;
        string notice = "";
        /// <summary>
        /// Seconds left to show notice; Update counts it down only while not selecting.
        /// </summary>
        float noticeTime;
        public bool Selecting { get; private set; }
        /// <summary>
        /// The settlement unlocks once the village has at least one resident.
        /// </summary>
        public bool Unlocked => world.Progress.VillagePopulation > 0;
        /// <summary>
        /// The stock counters live in RaidProtectedInt wrappers and are read and written through
        /// their Value.
        /// </summary>
        public int Wood { get => protectedWood.Value; private set => protectedWood.Value = value; }
        public int Stone { get => protectedStone.Value; private set => protectedStone.Value = value; }
        public int CompletedRaids { get => protectedCompletedRaids.Value; private set => protectedCompletedRaids.Value = value; }
        public const int RecruitmentChancePercent = 25;
        /// <summary>
        /// Chooses which kind StartTent creates. StartFoodPlacement sets it, and the tent button in
        /// the management panel clears it.
        /// </summary>
        bool placingFood;
        readonly RaidProtectedInt protectedWood = new RaidProtectedInt(0), protectedStone = new RaidProtectedInt(0);
        readonly RaidProtectedInt protectedCompletedRaids = new RaidProtectedInt(0);
        readonly RaidProtectedInt food = new RaidProtectedInt(0);
        readonly RaidProtectedInt woodJobs = new RaidProtectedInt(0), stoneJobs = new RaidProtectedInt(0), foodJobs = new RaidProtectedInt(0);
        readonly List<GameObject> residents = new List<GameObject>();
        /// <summary>
        /// Counts only tents with a level above zero, that is, tents finished at least once.
        /// </summary>
        public int TentCount { get { int value = 0; foreach (var b in buildings) if (b.Kind == RaidBuildingKind.Tent && b.Level > 0) value++; return value; } }
        /// <summary>
        /// The first building not yet finished. Starting, upgrading and placement all refuse while
        /// this is non-null.
        /// </summary>
        public RaidBuilding Active { get { foreach (var building in buildings) if (!building.Finished) return building; return null; } }
        /// <summary>
        /// Returns a copy, so callers cannot change the internal list.
        /// </summary>
        public RaidBuilding[] Buildings => buildings.ToArray();
        public void Initialize(RaidPrototype raid) { world = raid; }
        /// <summary>
        /// Lower-left corner of a grid centred on Home.Center: half width 15×2 = 30 and half depth
        /// 13×2 = 26, so Origin = Center − (30, 0, 26).
        /// </summary>
        Vector3 Origin => world.Home.Center + new Vector3(-(Columns * 0.5f) * CellSize, 0, -(Rows * 0.5f) * CellSize);
        /// <summary>
        /// Centre of the 2×2 footprint whose lower-left cell is (x, z), lifted 0.04 above the
        /// ground. For example, (6, 7) gives Origin + (14, 0.04, 16).
        /// </summary>
        public Vector3 Position(int x, int z) => Origin + new Vector3((x + 1f) * CellSize, 0.04f, (z + 1f) * CellSize);
        public bool Valid(int x, int z)
        {
            // Keeps the footprint inside the grid, so x runs 0–28 and z runs 0–24.
            if (x < 0 || z < 0 || x + Footprint > Columns || z + Footprint > Rows) return false;
            Vector3 center = Position(x, z);
            // The campfire clearance of 6 units and the spawn clearance of 5 units are measured
            // from the footprint centre.
            if (Vector3.Distance(center, world.Home.Campfire) < 6) return false;
            if (Vector3.Distance(center, world.Home.Spawn) < 5) return false;
            // Rectangle overlap in cell units, using each existing building's own Size. The test
            // is half-open, so footprints that only share an edge are allowed.
            foreach (var building in buildings) if (x < building.X + building.Size && x + Footprint > building.X && z < building.Z + building.Size && z + Footprint > building.Z) return false;
            return true;
        }
        /// <summary>
        /// Returns a cached material by name, so the colour argument is ignored once that name
        /// exists. A colour changed later, such as the preview tint, persists for the shared
        /// material.
        /// </summary>
        Material Mat(string name, Color color)
        {
            foreach (Material material in materials) if (material.name == name) return material;
            var result = new Material(world.SurfaceShader) { name = name, color = color }; materials.Add(result); return result;
        }
        /// <summary>
        /// Enters placement mode. It returns false with no side effects when the player is away
        /// from home, the game is paused or dead, controls are locked, or a project is active.
        /// </summary>
        public bool Open()
        {
            if (!Unlocked || !world.Opening.AtHome || world.Paused || world.Dead || world.ControlsLocked || Active != null) return false;
            // The selection always starts at cell (6, 7).
            Selecting = true; chosenX = 6; chosenZ = 7;
            // The grid is parented to Home, and line positions are given relative to Home.Center.
            grid = new GameObject("Сетка строительства 2×2 м"); grid.transform.SetParent(world.Home.transform, false);
            Material line = Mat("Линии участка", new Color(0.5f, 0.65f, 0.48f));
            // Columns + 1 lines along z, one per column boundary, each spanning the full depth and
            // centred at mid-depth.
            for (int i = 0; i <= Columns; i++) world.Shape("Линия сетки", PrimitiveType.Cube, grid.transform, Origin - world.Home.Center + new Vector3(i * CellSize, 0.02f, Rows * 0.5f * CellSize), new Vector3(0.035f, 0.015f, Rows * CellSize), line);
            // Rows + 1 lines along x, one per row boundary, each spanning the full width.
            for (int z = 0; z <= Rows; z++) world.Shape("Линия сетки", PrimitiveType.Cube, grid.transform, Origin - world.Home.Center + new Vector3(Columns * 0.5f * CellSize, 0.02f, z * CellSize), new Vector3(Columns * CellSize, 0.015f, 0.035f), line);
            previewMaterial = Mat("Предпросмотр палатки", new Color(0.3f, 0.7f, 0.35f));
            // The preview slab is inset 0.2 units from the 4-unit footprint.
            preview = world.Shape("Место палатки", PrimitiveType.Cube, world.Home.transform, Position(chosenX, chosenZ) - world.Home.Center, new Vector3(Footprint * CellSize - 0.2f, 0.08f, Footprint * CellSize - 0.2f), previewMaterial);
            return true;
        }
        /// <summary>
        /// Leaves both selection and management mode and resets the camera to a fixed field of view
        /// of 55 and a pitch of 53 degrees.
        /// </summary>
        public void Close()
        {
            Managing = false;
            Selecting = false;
            if (grid != null) Destroy(grid);
            if (preview != null) Destroy(preview);
            world.View.fieldOfView = 55; world.View.transform.rotation = Quaternion.Euler(53, 0, 0);
        }
        /// <summary>
        /// Creates a tent or a food block, depending on placingFood. It applies the same gates as
        /// Open, plus validity of the chosen cells.
        /// </summary>
        public bool StartTent(int x, int z)
        {
            if (!Unlocked || !world.Opening.AtHome || Active != null || !Valid(x, z)) return false;
            var building = new RaidBuilding { X = x, Z = z, Kind = placingFood ? RaidBuildingKind.FoodBlock : RaidBuildingKind.Tent };
            // Reserve tries to pay at once; if stock is short, payment is retried on each later
            // raid return. Close then removes the grid and preview.
            buildings.Add(building); Reserve(building); BuildModel(building); Close();
            notice = ProjectName(building) + ": 0 / " + RequiredRaids + " рейда. Жители собирают дерево и камень.";
            noticeTime = 8; return true;
        }
        /// <summary>
        /// Pays all or nothing: stock is deducted only when every cost is covered. The
        /// MaterialsReserved flag prevents charging the same project twice.
        /// </summary>
        void Reserve(RaidBuilding b)
        {
            if (!b.MaterialsReserved && Wood >= CostWood(b) && Stone >= CostStone(b) && Food >= CostFood(b))
            {
                Wood -= CostWood(b); Stone -= CostStone(b); Food -= CostFood(b); b.MaterialsReserved = true;
            }
        }
        public void OnSuccessfulRaidReturn(RaidWorkOrder order) { ProcessWorkReturn(order); }
        /// <summary>
        /// Builds one building's model under a root placed at its footprint centre.
        /// </summary>
        void BuildModel(RaidBuilding b)
        {
            var root = new GameObject(ProjectName(b)); root.transform.SetParent(world.Home.transform, false); root.transform.position = BuildingPosition(b); models.Add(root);
            // Tents of level 2 or higher get a larger model.
            if (b.Kind == RaidBuildingKind.Tent && b.Level >= 2) root.transform.localScale = new Vector3(1.4f, 1.15f, 1.4f);
            Material wood = Mat("Дерево стройки", new Color(0.35f, 0.22f, 0.11f));
            foreach (int side in new[] { -1, 1 }) world.Shape("Опора", PrimitiveType.Cylinder, root.transform, new Vector3(0, 1.15f, side * 1.3f), new Vector3(0.09f, 1.15f, 0.09f), wood);
            world.Shape("Конёк", PrimitiveType.Cube, root.transform, new Vector3(0, 2.25f, 0), new Vector3(0.12f, 0.12f, 2.8f), wood);
            // Cloth appears once a building is finished or has any level. A tent being upgraded
            // has Level 1 and keeps its cloth. Unbuilt projects show only posts, a ridge and plank
            // stacks.
            if (b.Finished || b.Level > 0)
            {
                Material cloth = Mat("Полотно палатки", new Color(0.58f, 0.49f, 0.31f));
                // Two roof panels tilted ±53 degrees about z form the tent sides.
                foreach (int side in new[] { -1, 1 }) world.Shape("Скат палатки", PrimitiveType.Cube, root.transform, new Vector3(side * 0.85f, 1.13f, 0), new Vector3(2.8f, 0.07f, 2.9f), cloth).transform.localRotation = Quaternion.Euler(0, 0, -side * 53);
                if (b.Kind == RaidBuildingKind.FoodBlock)
                {
                    world.Shape("Печь пищевого блока", PrimitiveType.Cube, root.transform, new Vector3(-0.8f, 0.55f, 0.3f), new Vector3(0.7f, 1.1f, 0.7f), wood);
                    world.Shape("Дымоход", PrimitiveType.Cube, root.transform, new Vector3(-0.8f, 1.8f, 0.3f), new Vector3(0.25f, 2.0f, 0.25f), wood);
                    world.Shape("Стол пищевого блока", PrimitiveType.Cube, root.transform, new Vector3(0.6f, 0.65f, -0.3f), new Vector3(0.8f, 0.1f, 1.8f), wood);
                }
            }
            else foreach (int side in new[] { -1, 1 }) for (int plank = 0; plank < 3; plank++) world.Shape("Доски", PrimitiveType.Cube, root.transform, new Vector3(side * 1.25f, 0.1f + plank * 0.09f, 0), new Vector3(0.3f, 0.08f, 2.5f), wood);
        }
        /// <summary>
        /// Destroys every model and rebuilds one per building, keeping the visuals in step with the
        /// list.
        /// </summary>
        void RebuildModels() { foreach (var model in models) if (model != null) Destroy(model); models.Clear(); foreach (var building in buildings) BuildModel(building); }
        void Update()
        {
            if (world == null || world.Paused) return;
            // B toggles the management panel even outside selection, and it closes placement as
            // well.
            if (Input.GetKeyDown(KeyCode.B)) { if (BlocksControls) Close(); else OpenManagement(); }
            // The notice timer runs down only outside placement.
            if (!Selecting) { noticeTime -= Time.deltaTime; return; }
            // Mouse y counts from the bottom of the screen, so clicks in the lowest 20% are
            // ignored. That is where the placement panel is drawn.
            if (Input.GetMouseButtonDown(0) && Input.mousePosition.y > Screen.height * 0.2f)
            {
                // Intersects the cursor ray with a horizontal plane at Home.Center's height.
                var ray = world.View.ScreenPointToRay(Input.mousePosition); var plane = new Plane(Vector3.up, world.Home.Center);
                if (plane.Raycast(ray, out float distance))
                {
                    // Converts the hit to cell indices with floor division. For example, p.x =
                    // 13.5 gives column 6. Points before the origin give negative cells, which
                    // Valid rejects.
                    Vector3 p = ray.GetPoint(distance) - Origin; chosenX = Mathf.FloorToInt(p.x / CellSize); chosenZ = Mathf.FloorToInt(p.z / CellSize);
                }
            }
            // The preview follows the cursor even to invalid cells, tinted green when placement is
            // allowed and red when it is not.
            if (preview != null) { preview.transform.position = Position(chosenX, chosenZ); previewMaterial.color = Valid(chosenX, chosenZ) ? new Color(0.25f, 0.7f, 0.3f) : new Color(0.8f, 0.2f, 0.15f); }
        }
        void OnGUI()
        {
            if (world != null && world.CinematicVisible) return;
            if (world != null && world.Security != null && world.Security.Visible) return;
            // Hides the settlement UI while other overlays, pauses or scenes are showing, or when
            // the player is away from home.
            if (world == null || world.Paused || world.Opening == null || !world.Opening.AtHome || world.Goddess.Visible || world.Ascension.Visible || world.Inventory.BlocksControls || world.Expeditions.KingsRingSceneVisible) return;
            if (Managing) { DrawManagement(); return; }
            // GUI coordinates are authored for a 1440×810 layout and scaled to the real screen.
            var old = GUI.matrix; GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1440f, Screen.height / 810f, 1)); var style = new GUIStyle(GUI.skin.label) { fontSize = 21, wordWrap = true }; style.normal.textColor = new Color(0.93f, 0.9f, 0.8f); var button = new GUIStyle(GUI.skin.button) { fontSize = 21 };
            if (Selecting)
            {
                GUI.color = new Color(0.025f, 0.04f, 0.03f, 0.97f); GUI.DrawTexture(new Rect(180, 645, 1080, 140), Texture2D.whiteTexture); GUI.color = Color.white;
                // The text says a project completes on the return from raid RequiredRaids + 1.
                // ProcessWorkReturn finishes it only on the return after the counter reaches its
                // target.
                GUI.Label(new Rect(205, 660, 650, 100), (placingFood ? "ПИЩЕВОЙ БЛОК · 2 × 2 клетки\nДерево 30 · Камень 20" : "МАЛЕНЬКАЯ ПАЛАТКА · 2 × 2 клетки\nДерево " + WoodCost + " · Камень " + StoneCost) + "\n" + RequiredRaids + " рейда стройки, готова при возвращении из " + (RequiredRaids + 1) + "-го", style);
                // The build button is disabled over invalid cells, and the previous GUI.enabled
                // state is restored afterwards.
                bool old2 = GUI.enabled; GUI.enabled = old2 && Valid(chosenX, chosenZ); if (GUI.Button(new Rect(885, 665, 330, 45), "Строить здесь", button)) StartTent(chosenX, chosenZ); GUI.enabled = old2;
                if (GUI.Button(new Rect(885, 720, 330, 45), "Отмена", button)) Close();
            }
            else if (Unlocked && !world.ControlsLocked)
            {
                GUI.Label(new Rect(320, 25, 710, 40), "Жители: " + world.Progress.VillagePopulation + " / " + HousingCapacity + " · Дерево: " + Wood + " · Камень: " + Stone + " · Еда: " + Food, style);
                if (GUI.Button(new Rect(24, 165, 260, 55), "B · Поселение", button)) OpenManagement();
                if (Active != null) GUI.Label(new Rect(24, 235, 320, 90), ProjectName(Active) + ": " + Active.Raids + " / " + TargetRaids(Active) + "\n" + (Active.MaterialsReserved ? "Материалы собраны" : "Жители добывают ресурсы"), style);
                if (noticeTime > 0) GUI.Label(new Rect(350, 560, 740, 75), notice, style);
            }
            // Restores the GUI matrix saved before drawing.
            GUI.matrix = old;
        }
        /// <summary>
        /// Destroys the runtime materials created through Mat.
        /// </summary>
        void OnDestroy() { foreach (Material material in materials) if (material != null) Destroy(material); }
        public bool Managing { get; private set; }
        public bool BlocksControls => Managing || Selecting;
        public int Food { get => food.Value; private set => food.Value = value; }
        public int WoodWorkers => woodJobs.Value;
        public int StoneWorkers => stoneJobs.Value;
        public int FoodWorkers => foodJobs.Value;
        /// <summary>
        /// Clamped at zero, in case assignments exceed a smaller population.
        /// </summary>
        public int FreeWorkers => Mathf.Max(0, world.Progress.VillagePopulation - WoodWorkers - StoneWorkers - FoodWorkers);
        /// <summary>
        /// A level-1 tent houses 5 and a higher level houses 10. For example, one tent of each
        /// gives 15.
        /// </summary>
        public int HousingCapacity { get { int result = 0; foreach (var b in buildings) if (b.Kind == RaidBuildingKind.Tent && b.Level > 0) result += b.Level == 1 ? 5 : 10; return result; } }
        public bool HasLargeTent { get { foreach (var b in buildings) if (b.Kind == RaidBuildingKind.Tent && b.Level >= 2) return true; return false; } }
        /// <summary>
        /// Level of the first food block that has been built, or 0 if there is none.
        /// </summary>
        public int FoodBlockLevel { get { foreach (var b in buildings) if (b.Kind == RaidBuildingKind.FoodBlock && b.Level > 0) return b.Level; return 0; } }
        public bool RecruitmentUnlocked => world.Progress.HasKingsRing && HousingCapacity > 0;
        /// <summary>
        /// A tent upgrade needs 7 raids; every other project needs RequiredRaids.
        /// </summary>
        public static int TargetRaids(RaidBuilding b) => b.Kind == RaidBuildingKind.Tent && b.Upgrading ? 7 : RequiredRaids;
        /// <summary>
        /// A new tent costs 12 wood and a tent upgrade 40. A new food block costs 30, and at level
        /// L it costs 30×(L+1), so 60 at level 1 and 90 at level 2.
        /// </summary>
        public static int CostWood(RaidBuilding b) => b.Kind == RaidBuildingKind.Tent ? (b.Upgrading ? 40 : WoodCost) : (b.Level <= 0 ? 30 : 30 * (b.Level + 1));
        /// <summary>
        /// The stone pattern mirrors wood: tents cost 6 or 24, and food blocks cost 20 new or
        /// 20×(L+1) at level L, so 40 at level 1.
        /// </summary>
        public static int CostStone(RaidBuilding b) => b.Kind == RaidBuildingKind.Tent ? (b.Upgrading ? 24 : StoneCost) : (b.Level <= 0 ? 20 : 20 * (b.Level + 1));
        /// <summary>
        /// Only an already-built food block costs food: 10 × its level.
        /// </summary>
        public static int CostFood(RaidBuilding b) => b.Kind == RaidBuildingKind.FoodBlock && b.Level > 0 ? 10 * b.Level : 0;
        static string ProjectName(RaidBuilding b) => (b.Kind == RaidBuildingKind.Tent ? "Палатка" : "Пищевой блок") + (b.Upgrading ? " · Улучшение" : "");
        /// <summary>
        /// Centre of a footprint Size cells wide; for Size 2 this equals Position(X, Z).
        /// </summary>
        Vector3 BuildingPosition(RaidBuilding b) => Origin + new Vector3((b.X + b.Size * 0.5f) * CellSize, 0.04f, (b.Z + b.Size * 0.5f) * CellSize);
        /// <summary>
        /// Without a food block, the whole population is passed as both of the first two counts,
        /// with zeros after. Once one exists, the allocated workers are passed with a rate of 2 ×
        /// FoodBlockLevel, so level 2 gives 4.
        /// </summary>
        public RaidWorkOrder CreateWorkOrder()
        {
            int population = world.Progress.VillagePopulation;
            if (FoodBlockLevel <= 0) return new RaidWorkOrder(population, population, 0, 0);
            return new RaidWorkOrder(WoodWorkers, StoneWorkers, FoodWorkers, 2 * FoodBlockLevel);
        }
        /// <summary>
        /// Job 0 is wood, 1 is stone and 2 is food. The amount replaces that job's count, and the
        /// total across jobs may not exceed the population. For example, with population 5, stone 2
        /// and food 1, wood may be at most 2. A minus press at 0 sends −1, which is rejected.
        /// </summary>
        public bool AssignWorkers(int job, int amount)
        {
            if (FoodBlockLevel == 0 || !world.Opening.AtHome || amount < 0) return false;
            int reserved = job == 0 ? StoneWorkers + FoodWorkers : job == 1 ? WoodWorkers + FoodWorkers : WoodWorkers + StoneWorkers;
            if (amount + reserved > world.Progress.VillagePopulation || job < 0 || job > 2) return false;
            if (job == 0) woodJobs.Value = amount; else if (job == 1) stoneJobs.Value = amount; else foodJobs.Value = amount;
            return true;
        }
        void ProcessWorkReturn(RaidWorkOrder order)
        {
            if (!Unlocked || order == null) return;
            // Each raid yields 4 wood per wood worker, 2 stone per stone worker, and FoodRate ×
            // Food in food. Before a food block, a population of 3 brings 12 wood and 6 stone,
            // exactly one new tent.
            CompletedRaids++; Wood += order.Wood * 4; Stone += order.Stone * 2; Food += order.FoodRate * order.Food;
            var project = Active;
            if (project != null)
            {
                // Readiness is checked before the counter moves, so a project needs its target
                // raids plus one more return. If it is not ready, payment is retried first and
                // then the counter advances, capped at the target.
                bool ready = project.Raids >= TargetRaids(project) && project.MaterialsReserved; if (!ready) Reserve(project);
                if (ready)
                {
                    // Completion raises the level, clears the upgrade flag and rebuilds all
                    // models, so the new look and capacity apply at once.
                    project.Finished = true; project.Level++; project.Upgrading = false; RebuildModels(); notice = ProjectName(project) + " готова!";
                    // The first food block completion splits the population between wood and
                    // stone, rounding up for wood. For example, 5 residents gives wood 3, stone 2
                    // and food 0.
                    if (project.Kind == RaidBuildingKind.FoodBlock && project.Level == 1) { woodJobs.Value = (world.Progress.VillagePopulation + 1) / 2; stoneJobs.Value = world.Progress.VillagePopulation - WoodWorkers; foodJobs.Value = 0; }
                }
                else { project.Raids = Mathf.Min(TargetRaids(project), project.Raids + 1); notice = ProjectName(project) + ": " + project.Raids + " / " + TargetRaids(project) + (project.Raids == TargetRaids(project) ? ". Готово после следующего рейда при наличии материалов." : ""); }
                // Any raid with an active project shows its notice for 10 seconds.
                noticeTime = 10;
            }
            // Free housing slots after this raid's progress, which may already include a new tent.
            int free = HousingCapacity - world.Progress.VillagePopulation;
            // Recruitment requires the King's Ring flag, housing, and a free slot, and passes at
            // 25%: a random value taken modulo 100 must be below 25.
            if (RecruitmentUnlocked && free > 0 && ((uint)RaidDataGuard.RandomInt() % 100u) < RecruitmentChancePercent)
            {
                // Adds 1 or 2 residents, never more than the free slots.
                int count = Mathf.Min(free, 1 + (int)((uint)RaidDataGuard.RandomInt() % 2u));
                world.Progress.AddResidents(count, HousingCapacity);
                // Appends to a notice that is still showing instead of replacing it.
                notice = (noticeTime > 0 ? notice + "\n" : "") + "Пришли новые жители: " + count + ".";
                noticeTime = 10;
            }
            // Resident figures are rebuilt after every return, so they reflect any population
            // change.
            RefreshResidents();
        }
        /// <summary>
        /// Applies the same gates as Open except the active-project check, so the panel opens
        /// during construction.
        /// </summary>
        public bool OpenManagement() { if (!Unlocked || !world.Opening.AtHome || world.Paused || world.ControlsLocked || world.Dead) return false; Managing = true; return true; }
        /// <summary>
        /// Requires a tent of level 2 or higher and no built food block. It sets placingFood before
        /// Open so StartTent creates a food block, and clears it if Open refuses.
        /// </summary>
        public bool StartFoodPlacement()
        {
            if (!HasLargeTent || FoodBlockLevel > 0 || Active != null) return false;
            Managing = false; placingFood = true; bool result = Open(); if (!result) placingFood = false; return result;
        }
        public bool UpgradeTent(int index)
        {
            // Index comes from the buildings list order.
            if (!world.Opening.AtHome || Active != null || index < 0 || index >= buildings.Count) return false;
            var building = buildings[index];
            // Only a level-1 tent with 40 wood, 24 stone and room for a 3×3 footprint qualifies.
            if (building.Kind != RaidBuildingKind.Tent || building.Level != 1 || Wood < 40 || Stone < 24 || !CanExpand(building)) return false;
            // Making the tent unfinished turns it into the Active project. Upgrading is set before
            // Reserve so Reserve charges the upgrade prices of 40 and 24, which the check above
            // guarantees.
            building.Upgrading = true; building.Finished = false; building.Raids = 0; building.MaterialsReserved = false;
            Reserve(building); RebuildModels(); return true;
        }
        /// <summary>
        /// Tests the 3×3 footprint the upgrade would occupy, keeping the same lower-left corner:
        /// grid bounds, overlap with other buildings, and campfire distance.
        /// </summary>
        bool CanExpand(RaidBuilding building)
        {
            if (building.X + 3 > Columns || building.Z + 3 > Rows) return false;
            foreach (var other in buildings) if (other != building && building.X < other.X + other.Size && building.X + 3 > other.X && building.Z < other.Z + other.Size && building.Z + 3 > other.Z) return false;
            // New centre 1.5 cells in. For example, X = 6 gives Origin.x + 15.
            Vector3 centre = Origin + new Vector3((building.X + 1.5f) * CellSize, 0, (building.Z + 1.5f) * CellSize);
            return Vector3.Distance(centre, world.Home.Campfire) >= 6;
        }
        /// <summary>
        /// A food block upgrade is immediate: it pays in full, raises the level and rebuilds models
        /// without any raids.
        /// </summary>
        public bool UpgradeFoodBlock(int index)
        {
            if (!world.Opening.AtHome || Active != null || index < 0 || index >= buildings.Count) return false;
            var building = buildings[index]; if (building.Kind != RaidBuildingKind.FoodBlock || building.Level < 1 || Wood < CostWood(building) || Stone < CostStone(building) || Food < CostFood(building)) return false;
            // Raising the level also raises the food rate in CreateWorkOrder and the price of the
            // next upgrade.
            Wood -= CostWood(building); Stone -= CostStone(building); Food -= CostFood(building); building.Level++; RebuildModels(); return true;
        }
        void DrawManagement()
        {
            var old = GUI.matrix; GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1440f, Screen.height / 810f, 1));
            GUI.color = new Color(0.025f, 0.04f, 0.03f, 0.98f); GUI.DrawTexture(new Rect(150, 85, 1140, 650), Texture2D.whiteTexture); GUI.color = Color.white;
            var style = new GUIStyle(GUI.skin.label) { fontSize = 21, wordWrap = true }; style.normal.textColor = new Color(0.94f, 0.91f, 0.8f);
            var button = new GUIStyle(GUI.skin.button) { fontSize = 20 };
            GUI.Label(new Rect(180, 105, 1040, 45), "ПОСЕЛЕНИЕ · Жители " + world.Progress.VillagePopulation + " / " + HousingCapacity, new GUIStyle(style) { fontSize = 28, fontStyle = FontStyle.Bold });
            GUI.Label(new Rect(180, 165, 1040, 35), "Дерево: " + Wood + " · Камень: " + Stone + " · Еда: " + Food, style);
            GUI.Label(new Rect(180, 215, 1040, 65), Active != null ? ProjectName(Active) + ": " + Active.Raids + " / " + TargetRaids(Active) + " рейдов · " + (Active.MaterialsReserved ? "Материалы готовы" : "Жители собирают материалы") : "Нет активной стройки", style);
            bool normal = GUI.enabled; GUI.enabled = normal && Active == null;
            // The tent button clears placingFood so a tent, not a food block, is placed. The
            // prices in its label are fixed text.
            if (GUI.Button(new Rect(180, 295, 390, 55), "Палатка · 12 дерева / 6 камня", button)) { Managing = false; placingFood = false; Open(); }
            GUI.enabled = normal && Active == null && HasLargeTent && FoodBlockLevel == 0; if (GUI.Button(new Rect(600, 295, 510, 55), "Пищевой блок · 30 дерева / 20 камня", button)) StartFoodPlacement();
            GUI.enabled = normal;
            // Loops keep the last matching index: the last level-1 tent and the last built food
            // block.
            int expandIndex = -1, foodIndex = -1; for (int i = 0; i < buildings.Count; i++) { if (buildings[i].Kind == RaidBuildingKind.Tent && buildings[i].Level == 1) expandIndex = i; if (buildings[i].Kind == RaidBuildingKind.FoodBlock && buildings[i].Level > 0) foodIndex = i; }
            // Enables the upgrade only under the same stock and space conditions that UpgradeTent
            // checks.
            GUI.enabled = normal && Active == null && expandIndex >= 0 && Wood >= 40 && Stone >= 24 && CanExpand(buildings[expandIndex]); if (GUI.Button(new Rect(180, 365, 930, 50), "Улучшить палатку до II · 40 дерева / 24 камня · 7 рейдов + возвращение", button)) UpgradeTent(expandIndex);
            GUI.enabled = normal;
            if (FoodBlockLevel > 0)
            {
                GUI.Label(new Rect(180, 440, 500, 40), "РАБОТНИКИ · Свободно: " + FreeWorkers, style);
                string[] labels = { "Дерево", "Камень", "Еда" }; int[] values = { WoodWorkers, StoneWorkers, FoodWorkers };
                // Copies i into capture for each row. Minus and plus send count − 1 and count + 1,
                // and AssignWorkers rejects anything out of range.
                for (int i = 0; i < 3; i++) { int capture = i; float y = 485 + i * 52; GUI.Label(new Rect(180, y, 280, 40), labels[i] + ": " + values[i], style); if (GUI.Button(new Rect(455, y, 50, 38), "−", button)) AssignWorkers(capture, values[i] - 1); if (GUI.Button(new Rect(515, y, 50, 38), "+", button)) AssignWorkers(capture, values[i] + 1); }
                // foodIndex is set here, because FoodBlockLevel > 0 means some food block has a
                // positive level.
                var food = buildings[foodIndex]; GUI.Label(new Rect(650, 440, 560, 70), "Пищевой блок · Уровень " + food.Level + "\nПроизводство: " + (2 * food.Level) + " еды на работника за рейд", style);
                // The button is enabled only when stock covers every cost from CostWood, CostStone
                // and CostFood.
                GUI.enabled = normal && Active == null && Wood >= CostWood(food) && Stone >= CostStone(food) && Food >= CostFood(food); if (GUI.Button(new Rect(650, 535, 560, 65), "Улучшить: дерево " + CostWood(food) + ", камень " + CostStone(food) + ", еда " + CostFood(food), button)) UpgradeFoodBlock(foodIndex);
                GUI.enabled = normal;
            }
            else GUI.Label(new Rect(180, 450, 1000, 100), "Жители автоматически добывают дерево и камень. Распределение на дерево, камень и еду откроется после постройки пищевого блока.", style);
            // Close also leaves management mode.
            if (GUI.Button(new Rect(950, 660, 270, 50), "Закрыть", button)) Close();
            GUI.matrix = old;
        }
        /// <summary>
        /// Destroys and recreates the resident figures around the first finished tent, or around
        /// the campfire if there is none.
        /// </summary>
        public void RefreshResidents()
        {
            foreach (var resident in residents) if (resident != null) Destroy(resident);
            residents.Clear();
            if (!Unlocked) return;
            Vector3 centre = world.Home.Campfire;
            foreach (RaidBuilding building in buildings) if (building.Level > 0 && building.Kind == RaidBuildingKind.Tent) { centre = BuildingPosition(building); break; }
            Material dress = Mat("Одежда жителей", new Color(0.34f, 0.29f, 0.22f));
            Material skin = Mat("Кожа жителей", new Color(0.72f, 0.58f, 0.43f));
            // Starts at index 1, so a population of n draws n − 1 figures, at most 19.
            for (int index = 1; index < Mathf.Min(20, world.Progress.VillagePopulation); index++)
            {
                var resident = new GameObject("Житель поселения " + (index + 1)); resident.transform.SetParent(world.Home.transform, false);
                // Places figures on a spiral: each step turns 2.4 radians and moves 0.12 units
                // outward from radius 3. Index 1 stands at radius 3.12.
                float ring = index * 2.4f; resident.transform.position = centre + new Vector3(Mathf.Cos(ring) * (3.0f + index * 0.12f), 0, Mathf.Sin(ring) * (3.0f + index * 0.12f));
                residents.Add(resident);
                world.Shape("Тело", PrimitiveType.Capsule, resident.transform, new Vector3(0, 1.0f, 0), new Vector3(0.55f, 0.65f, 0.4f), dress);
                world.Shape("Голова", PrimitiveType.Sphere, resident.transform, new Vector3(0, 1.85f, 0), new Vector3(0.43f, 0.5f, 0.4f), skin);
                for (int side = -1; side <= 1; side += 2) world.Shape("Нога", PrimitiveType.Capsule, resident.transform, new Vector3(side * 0.15f, 0.38f, 0), new Vector3(0.18f, 0.4f, 0.2f), dress);
            }
        }
        /// <summary>
        /// Copies the counters, job counts and every building into data, replacing its building
        /// array.
        /// </summary>
        public void Capture(RaidSessionData data)
        {
            data.wood = Wood; data.stone = Stone; data.food = Food; data.completedRaids = CompletedRaids;
            data.woodWorkers = WoodWorkers; data.stoneWorkers = StoneWorkers; data.foodWorkers = FoodWorkers;
            data.buildings = new RaidBuildingData[buildings.Count];
            for (int index = 0; index < buildings.Count; index++)
            {
                // Kind is stored as its integer value.
                var b = buildings[index]; data.buildings[index] = new RaidBuildingData { x = b.X, z = b.Z, raids = b.Raids, reserved = b.MaterialsReserved, finished = b.Finished, kind = (int)b.Kind, level = b.Level, upgrading = b.Upgrading };
            }
        }
        /// <summary>
        /// Writes counters and job counts directly, bypassing AssignWorkers, replaces the building
        /// list, then rebuilds models and resident figures.
        /// </summary>
        public void Restore(RaidSessionData data)
        {
            Wood = data.wood; Stone = data.stone; Food = data.food; CompletedRaids = data.completedRaids; woodJobs.Value = data.woodWorkers; stoneJobs.Value = data.stoneWorkers; foodJobs.Value = data.foodWorkers;
            buildings.Clear();
            foreach (var row in data.buildings) buildings.Add(new RaidBuilding { X = row.x, Z = row.z, Raids = row.raids, MaterialsReserved = row.reserved, Finished = row.finished, Kind = (RaidBuildingKind)row.kind, Level = row.level, Upgrading = row.upgrading });
            RebuildModels(); RefreshResidents();
        }
    }
}

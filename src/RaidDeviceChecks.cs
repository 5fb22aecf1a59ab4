using System.Collections;
using System.IO;
using UnityEngine;

namespace Gluttony.Raid {
/// <summary>
/// Runs one floor check after a gameplay scene loads. It waits a second, puts the hero at every
/// room centre and lets it stand for 20 frames, then move and dodge for 20 more. It then visits
/// every third cell of the path to the boss room and records the hero's height each frame. The
/// result is logged and written to a file, and the scene's state is put back.
/// </summary>
public sealed class RaidDeviceChecks : MonoBehaviour {
    /// <summary>
    /// Never cleared once set: a single failed Check or a single out-of-band height sample marks
    /// the whole run as failed.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Starts at 100 so the first sample always replaces it; if no frame is ever sampled, the
    /// report shows 100.
    /// </summary>
    private float lowest = 100f;
    private int samples;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] private static void Install() { if (RaidMobileChecks.Gameplay) new GameObject("Floor device verification").AddComponent<RaidDeviceChecks>(); }
    private void Check(bool condition, string message) { if (!condition) failed = true; Debug.Log((condition ? "RAID_DEVICE_PASS " : "RAID_DEVICE_FAIL ") + message); }
    /// <summary>
    /// Heights outside the band from -0.15 to 0.3 fail the run, so a hero standing too high (for
    /// example y=0.35) counts as a failure just like one falling through.
    /// </summary>
    private void Sample(RaidPrototype world) { lowest = Mathf.Min(lowest, world.Hero.position.y); samples++; if (world.Hero.position.y < -0.15f || world.Hero.position.y > 0.3f) failed = true; }
    private IEnumerator Start() {
        yield return new WaitForSeconds(1f);
        var world = FindAnyObjectByType<RaidPrototype>();
        // Without the world there are no rooms to test, so the run records one failure and stops.
        if (world == null) { Check(false, "world missing"); yield break; }
        // GameObject.Find matches only active objects by exact name, so an inactive or renamed
        // floor object counts as missing.
        var floorObject = GameObject.Find("Основание подземелья"); var floorCollider = floorObject == null ? null : floorObject.GetComponent<BoxCollider>();
        Check(floorCollider != null, "explicit floor collider exists");
        if (floorCollider == null) yield break;
        // The HUD and every enemy are switched off for the run and switched back on only after the
        // final report.
        var hud = world.GetComponent<RaidHud>(); hud.enabled = false;
        foreach (var enemy in world.Enemies) enemy.enabled = false;
        var controller = world.Hero.GetComponent<CharacterController>();
        for (int room = 0; room < world.Dungeon.Rooms.Count; room++) {
            var cell = world.Dungeon.Rooms[room]; var point = world.Dungeon.ToWorld(cell);
            // The ray starts 3 units above the room centre and reaches 4 units, down to y=-1. That
            // span covers the floor tops, which BuildGeometry places at y=0.
            Check(floorCollider.Raycast(new Ray(point + Vector3.up * 3f, Vector3.down), out _, 4f), "floor raycast room=" + room);
            // The CharacterController is disabled around the direct position write, because an
            // enabled controller can override a transform that is moved by hand.
            controller.enabled = false; world.Hero.position = point + Vector3.up * 0.1f; controller.enabled = true;
            for (int frame = 0; frame < 20; frame++) { yield return null; Sample(world); }
            // DodgeRequested is set once per room and is not reset here; only MoveInput is
            // returned to zero afterwards.
            world.MoveInput = Vector2.right; world.DodgeRequested = true;
            for (int frame = 0; frame < 20; frame++) { yield return null; Sample(world); }
            world.MoveInput = Vector2.zero;
            // Only the lower bound is checked here; Sample already enforces the upper bound on
            // every frame.
            Check(world.Hero.position.y >= -0.15f, "standing/moving/dashing room=" + room);
        }
        // If either end is not floor or no route exists, FindPath returns an empty list and the
        // loop below visits nothing.
        var route = world.Dungeon.FindPath(world.Dungeon.Start, world.Dungeon.BossRoomCenter);
        for (int i = 0; i < route.Count; i += 3) {
            controller.enabled = false; world.Hero.position = route[i] + Vector3.up * 0.1f; controller.enabled = true;
            for (int frame = 0; frame < 8; frame++) { yield return null; Sample(world); }
        }
        Check(!failed, "floor height samples=" + samples + " minimumY=" + lowest);
        string result = (failed ? "FAIL" : "PASS") + " samples=" + samples + " minimumY=" + lowest + " device=" + SystemInfo.deviceModel;
        // The file in persistentDataPath is overwritten on every run, so it holds only the latest
        // result.
        File.WriteAllText(Path.Combine(Application.persistentDataPath, "floor-device-check.txt"), result);
        Debug.Log(failed ? "RAID_DEVICE_ALL_FAIL " + result : "RAID_DEVICE_ALL_PASS " + result);
        // Puts the hero back at the start room, 0.1 above the floor, using the same controller
        // toggle as the teleports above.
        controller.enabled = false; world.Hero.position = world.Dungeon.Start + Vector3.up * 0.1f; controller.enabled = true;
        foreach (var enemy in world.Enemies) enemy.enabled = true;
        hud.enabled = true;
        world.Notify(failed ? "Проверка пола на телефоне: обнаружена ошибка." : "Проверка пола на телефоне пройдена: комнаты, коридоры и рывки.");
    }
}

public static class RaidDifficulties {
    /// <summary>
    /// Offsets the player level by +3 for Unbearable, +1 for Hard, -1 for Easy and 0 otherwise,
    /// never going below 1. For example, level 1 on Easy gives max(1, 0) = 1.
    /// </summary>
    public static int Level(int playerLevel, RaidDifficulty difficulty) {
        return Mathf.Max(1, playerLevel + (difficulty == RaidDifficulty.Unbearable ? 3 : difficulty == RaidDifficulty.Hard ? 1 : difficulty == RaidDifficulty.Easy ? -1 : 0));
    }
    public static string Name(RaidDifficulty difficulty) {
        // Any value that matches none of Hard, Medium or Easy falls through to the last label, the
        // one used for Unbearable.
        return difficulty == RaidDifficulty.Hard ? "Сложно" : difficulty == RaidDifficulty.Medium ? "Средне" : difficulty == RaidDifficulty.Easy ? "Легко" : "Невыносимо";
    }
    public static Color Color(RaidDifficulty difficulty) {
        return difficulty == RaidDifficulty.Hard ? new Color(1f, .55f, .32f) : difficulty == RaidDifficulty.Medium ? new Color(.94f, .84f, .51f) : difficulty == RaidDifficulty.Easy ? new Color(.55f, .86f, .58f) : new Color(1f, .28f, .35f);
    }
}

/// <summary>
/// Holds a 61 by 51 grid of floor flags together with the list of room centres. Room 0 is the start
/// and room 10 is the boss room. The grid is filled either from a fixed layout or from a seed, and
/// it serves movement, path and line-of-sight queries and mesh building.
/// </summary>
public sealed class RaidDungeonLayout {
    public const int Width = 61;
    public const int Depth = 51;
    public const float TileSize = 2f;
    public const int BossRoomIndex = 10;
    public Vector3 Start => ToWorld(Rooms[0]);
    public Vector3 BossRoomCenter => ToWorld(Rooms[BossRoomIndex]);
    /// <summary>
    /// The test box of ±5 cells in x and ±4 cells in z matches the boss room's fixed radii.
    /// Corridor floor that falls inside that box therefore also counts as boss room.
    /// </summary>
    public bool IsBossRoom(Vector3 position) {
        var cell = ToCell(position); var room = Rooms[BossRoomIndex];
        return Mathf.Abs(cell.x - room.x) <= 5 && Mathf.Abs(cell.y - room.y) <= 4 && IsFloor(cell.x, cell.y);
    }
    public int WalkableCount { get; private set; }
    /// <summary>
    /// Indexed [x, z]; a Vector2Int cell keeps its z coordinate in y.
    /// </summary>
    private readonly bool[,] floor = new bool[Width, Depth];
    public readonly System.Collections.Generic.List<Vector2Int> Rooms = new System.Collections.Generic.List<Vector2Int>();
    private static readonly Vector2Int[] Directions = { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down };
    public RaidDungeonLayout() {
        var centers = new[] { new Vector2Int(6, 8), new Vector2Int(16, 12), new Vector2Int(24, 23), new Vector2Int(18, 37), new Vector2Int(33, 42),
                   new Vector2Int(49, 39), new Vector2Int(53, 25), new Vector2Int(42, 15), new Vector2Int(33, 7), new Vector2Int(8, 25),
                   new Vector2Int(51, 7), new Vector2Int(28, 31) };
        foreach (var center in centers) {
            int room = Rooms.Count; Rooms.Add(center);
            // Radii depend on the room index. Room 0 gets 4 by 4 (9 by 9 cells), room 4 gets 3 by
            // 4, and room 1 gets 3 by 3. The fixed centres keep every room inside the grid, even
            // though this loop has no bounds check.
            int radiusX = room % 3 == 0 ? 4 : 3;
            int radiusZ = room % 4 == 0 ? 4 : 3;
            if (room == BossRoomIndex) { radiusX = 5; radiusZ = 4; }
            for (int x = center.x - radiusX; x <= center.x + radiusX; x++)
                for (int z = center.y - radiusZ; z <= center.y + radiusZ; z++) {
                    // Dividing by radius + 0.4 keeps edge cells inside the ellipse. For a rounded
                    // 3 by 3 room, the corner gives (3/3.4)² × 2 ≈ 1.56, which is above the
                    // jittered limit of at most 1.12, so the corner is cut while the edge
                    // midpoints stay.
                    float dx = (x - center.x) / (radiusX + .4f), dz = (z - center.y) / (radiusZ + .4f);
                    // The boss chamber and every third chamber stay square; the rest get slightly rounded walls.
                    if (room == BossRoomIndex || room % 3 == 0 || dx * dx + dz * dz <= 1f + .06f * ((x * z) % 3))
                        floor[x, z] = true;
                }
        }
        // Rooms 2 through 7 form a loop, and the remaining links hang rooms 0, 1, 8, 9, 10 and 11
        // off it. Room 10, the boss room, is reached only through its link from room 7.
        Connect(0, 1); Connect(1, 2); Connect(2, 3); Connect(3, 4); Connect(4, 5); Connect(5, 6); Connect(6, 7); Connect(7, 2);
        Connect(1, 9); Connect(7, 8); Connect(7, BossRoomIndex); Connect(4, 11); Connect(2, 11);
        for (int x = 0; x < Width; x++) for (int z = 0; z < Depth; z++) if (floor[x, z]) WalkableCount++;
    }
    public RaidDungeonLayout(int seed) {
        var random = new System.Random(seed);
        var anchors = new[] {new Vector2Int(7,8),new Vector2Int(21,8),new Vector2Int(36,8),new Vector2Int(52,8),
                             new Vector2Int(7,25),new Vector2Int(21,25),new Vector2Int(36,25),new Vector2Int(52,25),
                             new Vector2Int(7,42),new Vector2Int(21,42),new Vector2Int(52,42),new Vector2Int(36,42)};
        foreach (var anchor in anchors) {
            // Next(-2, 3) shifts each anchor by -2 to 2 cells and Next(3, 5) gives radii of 3 or
            // 4. The boss room is always 5 by 4 and square. Cells on the grid border are never
            // carved.
            var center = anchor + new Vector2Int(random.Next(-2,3), random.Next(-2,3)); Rooms.Add(center);
            int radiusX = Rooms.Count-1==BossRoomIndex ? 5 : random.Next(3,5), radiusZ = Rooms.Count-1==BossRoomIndex ? 4 : random.Next(3,5);
            bool round = Rooms.Count - 1 != BossRoomIndex && random.Next(2) == 0;
            for (int x=center.x-radiusX;x<=center.x+radiusX;x++) for (int z=center.y-radiusZ;z<=center.y+radiusZ;z++)
                if(x>0&&x<Width-1&&z>0&&z<Depth-1&&(!round||Mathf.Pow((x-center.x)/(radiusX+.4f),2)+Mathf.Pow((z-center.y)/(radiusZ+.4f),2)<=1f)) floor[x,z]=true;
        }
        // Grows a tree from room 0. Each of the 10 passes links the cheapest pair of a connected
        // room and an unconnected room, leaving out the boss room. The squared distance is scaled
        // by a random factor of 0.85 to 1.15. Ten passes exactly use up the ten non-boss rooms
        // other than room 0, so near and away are always set.
        var connected=new bool[Rooms.Count]; connected[0]=true;
        for(int n=1;n<Rooms.Count-1;n++){
            int near=-1,away=-1;float best=float.MaxValue;
            for(int a=0;a<Rooms.Count;a++) if(connected[a]) for(int b=0;b<Rooms.Count;b++) if(!connected[b]&&b!=BossRoomIndex){
                float score=(Rooms[a]-Rooms[b]).sqrMagnitude*(.85f+(float)random.NextDouble()*.3f);
                if(score<best){best=score;near=a;away=b;}
            }
            ConnectRandom(near,away,random);connected[away]=true;
        }
        int final=0;float bestDistance=float.MaxValue;
        // The boss room is attached to the non-boss room that is closest by exact squared
        // distance; on ties, the lower index wins.
        for(int i=0;i<Rooms.Count;i++) if(i!=BossRoomIndex&&(Rooms[i]-Rooms[BossRoomIndex]).sqrMagnitude<bestDistance){bestDistance=(Rooms[i]-Rooms[BossRoomIndex]).sqrMagnitude;final=i;}
        ConnectRandom(final,BossRoomIndex,random);
        // Makes three attempts at extra loops; a pair that repeats a room or includes the boss
        // room is skipped, so fewer than three may be added.
        for(int extra=0;extra<3;extra++){int a=random.Next(Rooms.Count),b=random.Next(Rooms.Count);if(a!=b&&a!=BossRoomIndex&&b!=BossRoomIndex)ConnectRandom(a,b,random);}
        for(int x=0;x<Width;x++) for(int z=0;z<Depth;z++) if(floor[x,z]) WalkableCount++;
    }
    private void ConnectRandom(int a,int b,System.Random random){
        var from=Rooms[a];var to=Rooms[b];
        // Pull the sideways bend toward the midpoint and keep it inside the grid.
        int middleX=Mathf.Clamp((from.x+to.x)/2+random.Next(-4,5),3,Width-4);
        int middleZ=Mathf.Clamp((from.y+to.y)/2+random.Next(-4,5),3,Depth-4);
        var first=random.Next(2)==0?new Vector2Int(middleX,from.y):new Vector2Int(from.x,middleZ);
        // The route runs from, first, second, third, to. Each leg lies along one axis, so the
        // corridor has up to three bends. With no jitter, joining (7,8) to (21,8) gives middle
        // (14,8), and every leg collapses onto one straight line.
        var second=new Vector2Int(middleX,middleZ);var third=first.y==from.y?new Vector2Int(middleX,to.y):new Vector2Int(to.x,middleZ);
        CarveSegment(from,first);CarveSegment(first,second);CarveSegment(second,third);CarveSegment(third,to);
    }
    /// <summary>
    /// Unchecked int arithmetic lets the 31-multiplier hash wrap around. It is computed over every
    /// cell in x-major order, so two layouts give the same hash only if their floor flags hash
    /// alike.
    /// </summary>
    public int TopologyHash { get { int hash=17;for(int x=0;x<Width;x++) for(int z=0;z<Depth;z++) hash=hash*31+(floor[x,z]?1:0);return hash; } }
    private void Connect(int a, int b) {
        // The bend offsets come from the room indices and range from -2 to 2. For example,
        // Connect(0,1) joins (6,8) and (16,12) through the midpoint (11,10) shifted by (-1,-1),
        // which gives (10,9).
        Vector2Int ca = Rooms[a], cb = Rooms[b]; var middle = new Vector2Int((ca.x + cb.x) / 2 + ((a + b) % 5 - 2), (ca.y + cb.y) / 2 + ((a * 3 + b) % 5 - 2));
        CarveSegment(ca, middle); CarveSegment(middle, cb);
    }
    private void CarveSegment(Vector2Int start, Vector2Int target) {
        var cell = start;int dx=Mathf.Abs(target.x-start.x),dz=Mathf.Abs(target.y-start.y);
        while (cell != target) {
            CarveTunnel(cell);
            if ((cell.x+cell.y)%7==0)CarveTunnel(cell+new Vector2Int(0,1));
            // Steps along whichever axis lags behind in proportion, which gives a staircase
            // diagonal. For a run of 4 by 2 cells, the first step compares 0.5/4 with 0.5/2 and
            // moves in x; the next compares 1.5/4 with 0.5/2 and moves in y. Once one axis matches
            // the target, only the other axis moves, so the loop always ends.
            if(cell.y==target.y||(cell.x!=target.x&&(Mathf.Abs(cell.x-start.x)+.5f)/Mathf.Max(1,dx)<(Mathf.Abs(cell.y-start.y)+.5f)/Mathf.Max(1,dz)))cell.x+=target.x> cell.x?1:-1;else cell.y+=target.y> cell.y?1:-1;
        }
        CarveTunnel(target);
    }
    /// <summary>
    /// Widens each path cell to 3 by 3 while skipping the outer ring, so the grid border always
    /// stays wall.
    /// </summary>
    private void CarveTunnel(Vector2Int c) { for (int x = c.x - 1; x <= c.x + 1; x++) for (int z = c.y - 1; z <= c.y + 1; z++) if (x > 0 && x < Width - 1 && z > 0 && z < Depth - 1) floor[x, z] = true; }
    public bool IsFloor(int x, int z) { return x >= 0 && z >= 0 && x < Width && z < Depth && floor[x, z]; }
    public Vector3 ToWorld(Vector2Int c) { return new Vector3((c.x - 30) * TileSize, 0f, (c.y - 25) * TileSize); }
    /// <summary>
    /// Inverse of ToWorld with rounding to the nearest cell: world x=1.0 gives cell 31, while x=0.9
    /// gives 30. Each cell therefore covers ±1 unit around its centre.
    /// </summary>
    public Vector2Int ToCell(Vector3 p) { return new Vector2Int(Mathf.FloorToInt(p.x / TileSize + 30f + .5f), Mathf.FloorToInt(p.z / TileSize + 25f + .5f)); }
    /// <summary>
    /// Tests only the four corners of a square with half-width radius; the centre point is not
    /// tested on its own.
    /// </summary>
    public bool CanOccupy(Vector3 p, float radius = .4f) {
        for (int sx = -1; sx <= 1; sx += 2) for (int sz = -1; sz <= 1; sz += 2) { var c = ToCell(p + new Vector3(sx * radius, 0, sz * radius)); if (!IsFloor(c.x, c.y)) return false; }
        return true;
    }
    /// <summary>
    /// Samples every 0.4 units and includes both ends. A distance of 2 gives 5 steps and 6 samples;
    /// a distance of zero checks only the start.
    /// </summary>
    public bool LineClear(Vector3 from, Vector3 to) { int steps = Mathf.CeilToInt(Vector3.Distance(from, to) / (TileSize * .2f)); for (int i = 0; i <= steps; i++) { var c = ToCell(Vector3.Lerp(from, to, steps == 0 ? 0 : (float)i / steps)); if (!IsFloor(c.x, c.y)) return false; } return true; }
    public System.Collections.Generic.List<Vector3> FindPath(Vector3 from, Vector3 to) {
        var start = ToCell(from); var end = ToCell(to); var path = new System.Collections.Generic.List<Vector3>();
        if (!IsFloor(start.x, start.y) || !IsFloor(end.x, end.y)) return path;
        var seen = new bool[Width, Depth]; var previous = new Vector2Int[Width, Depth]; var queue = new System.Collections.Generic.Queue<Vector2Int>();
        queue.Enqueue(start); seen[start.x, start.y] = true;
        // Breadth-first search over the four directions, so the route has the fewest cell steps;
        // the previous array records how each cell was first reached.
        while (queue.Count > 0) { var c = queue.Dequeue(); if (c == end) break; foreach (var d in Directions) { var next = c + d; if (IsFloor(next.x, next.y) && !seen[next.x, next.y]) { seen[next.x, next.y] = true; previous[next.x, next.y] = c; queue.Enqueue(next); } } }
        if (!seen[end.x, end.y]) return path;
        // The list leaves out the start cell and ends with the centre of the goal cell. When start
        // and goal share a cell, it holds only the requested target point.
        for (var c = end; c != start; c = previous[c.x, c.y]) path.Add(ToWorld(c)); path.Reverse(); if (path.Count == 0) path.Add(to); return path;
    }
    public void BuildGeometry(Transform root, Material floorMaterial, Material alternateFloor, Material wallMaterial, Material trimMaterial) {
        var floorA = new MeshParts(); var floorB = new MeshParts(); var walls = new MeshParts(); var trim = new MeshParts();
        for (int x = 0; x < Width; x++) for (int z = 0; z < Depth; z++) {
            var c = ToWorld(new Vector2Int(x, z));
            // Floor boxes span y from -0.34 to 0 and are 0.02 smaller than a tile, leaving thin
            // seams. Cells where (x + z) % 3 == 0 take the alternate material.
            if (IsFloor(x, z)) (((x + z) % 3 == 0) ? floorB : floorA).Box(c + Vector3.down * .17f, new Vector3(TileSize - .02f, .34f, TileSize - .02f));
            else { bool edge = false; foreach (var d in Directions) if (IsFloor(x + d.x, z + d.y)) { edge = true; break; } if (edge) { walls.Box(c + Vector3.up * 0.75f, new Vector3(2f, 1.5f, 2f));trim.Box(c+Vector3.up*1.52f,new Vector3(2.05f,.14f,2.05f)); } }
        }
        // Only the wall mesh gets a MeshCollider; the floor meshes are built without colliders.
        floorA.Create("Каменные плиты", root, floorMaterial, false); floorB.Create("Старые плиты", root, alternateFloor, false); walls.Create("Стены подземелья", root, wallMaterial, true); trim.Create("Верх стен", root, trimMaterial, false);
    }
    /// <summary>
    /// Gathers boxes into one mesh per material. Each box adds 24 unshared vertices, which gives
    /// flat normals. A full grid of 3111 cells yields 74,664 vertices, more than 16-bit indices can
    /// address, hence the UInt32 index format.
    /// </summary>
    private sealed class MeshParts {
        private readonly System.Collections.Generic.List<Vector3> vertices = new System.Collections.Generic.List<Vector3>();
        private readonly System.Collections.Generic.List<int> triangles = new System.Collections.Generic.List<int>();
        public void Box(Vector3 c, Vector3 size) {
            Vector3 h = size * .5f;
            var b0 = c + new Vector3(-h.x,-h.y,-h.z); var b1 = c + new Vector3(h.x,-h.y,-h.z); var b2 = c + new Vector3(-h.x,-h.y,h.z); var b3 = c + new Vector3(h.x,-h.y,h.z);
            var t0 = b0 + Vector3.up * size.y; var t1 = b1 + Vector3.up * size.y; var t2 = b2 + Vector3.up * size.y; var t3 = b3 + Vector3.up * size.y;
            Face(t0,t2,t3,t1);Face(b2,b0,b1,b3);Face(b0,t0,t1,b1);Face(b3,t3,t2,b2);Face(b2,t2,t0,b0);Face(b1,t1,t3,b3);
        }
        /// <summary>
        /// Splits the quad into two triangles, (a,b,c) and (a,c,d), so the order of the corners
        /// passed in decides which way the face points.
        /// </summary>
        private void Face(Vector3 a,Vector3 b,Vector3 c,Vector3 d){int i=vertices.Count;vertices.Add(a);vertices.Add(b);vertices.Add(c);vertices.Add(d);triangles.Add(i);triangles.Add(i+1);triangles.Add(i+2);triangles.Add(i);triangles.Add(i+2);triangles.Add(i+3);}
        public void Create(string name, Transform root, Material material, bool collider) {
            var go = new GameObject(name); go.transform.SetParent(root, false); var mesh = new Mesh { name = name, indexFormat=UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh; go.AddComponent<MeshRenderer>().sharedMaterial = material; if (collider) go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
    }
}
}

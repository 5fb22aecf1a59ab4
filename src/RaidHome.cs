/*
 * Builds a walled forest clearing with a flickering campfire once, at a fixed world offset, and
 * switches the scene's lighting into and out of it. Initialize must run first: it stores the world
 * reference, saves the current render settings, generates meshes, ground, trees and fire, merges
 * static decoration, then hides the root. Enter shows the clearing and applies its fog, ambient,
 * sun and camera settings. Leave hides it and puts back the values saved in Initialize. Update
 * animates only the flame objects and their light, which are kept out of the merge.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gluttony.Raid
{
    public sealed class RaidHome : MonoBehaviour
    {
        private RaidPrototype world;
        private readonly List<MeshFilter> decor = new List<MeshFilter>();
        private readonly List<Transform> flames = new List<Transform>();
        /// <summary>
        /// The old* values are captured once in Initialize and written back by Leave.
        /// Re-initializing after Enter would save the clearing's own settings instead.
        /// </summary>
        private Light fireLight, directional; private Color oldAmbient, oldFog, oldLight; private float oldStart, oldEnd, oldIntensity; private Mesh crownMesh, trunkMesh;
        public Vector3 Center { get { return transform.position; } }
        /// <summary>
        /// Seven units south of the centre and 0.1 up, so the player appears between the campfire
        /// (z = +2) and the southern trees.
        /// </summary>
        public Vector3 Spawn { get { return Center + new Vector3(0f, 0.1f, -7f); } }
        public Vector3 Campfire { get { return Center + new Vector3(0f, 0, 2); } }
        /// <summary>
        /// 60 × 52 fits inside the tree-free rectangle BuildForest leaves (|x| &lt; 32, |z| &lt;
        /// 29, i.e. 64 × 58), so building space never overlaps trunks.
        /// </summary>
        public Bounds BuildingArea { get { return new Bounds(Center, new Vector3(60f, 2f, 52f)); } }
        public int TreeCount { get; private set; }
        public bool Active { get { return gameObject.activeSelf; } }
        public void Initialize(RaidPrototype raid) {
            world = raid; transform.position = new Vector3(260f, 0, 0);
            oldAmbient = RenderSettings.ambientLight; oldFog = RenderSettings.fogColor; oldStart = RenderSettings.fogStartDistance; oldEnd = RenderSettings.fogEndDistance;
            // Only the first directional light found is tracked, and the search order is
            // unspecified. If there is none, directional stays null, and Enter and Leave skip it.
            foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None)) if (l.type==LightType.Directional) { directional=l; oldLight=l.color; oldIntensity=l.intensity; break; }
            // Order matters: the shared meshes must exist before BuildForest and BuildCampfire use
            // them, and CombineDecor must run last because it merges and destroys everything those
            // builders queued in decor.
            crownMesh = CreateCrown(); trunkMesh = CreateCone(); BuildGround(); BuildForest(); BuildCampfire(); CombineDecor();
            // Невидимые стенки по краям поляны не выпускают игрока из леса.
            foreach (int side in new[]{-1,1}) { var x=new GameObject("Граница леса"); x.transform.SetParent(transform,false); x.transform.localPosition=new Vector3(side*50,3,0); x.AddComponent<BoxCollider>().size=new Vector3(1,8,101); var z=new GameObject("Граница леса"); z.transform.SetParent(transform,false); z.transform.localPosition=new Vector3(0,3,side*50); z.AddComponent<BoxCollider>().size=new Vector3(101,8,1); }
            // The clearing stays hidden, with its colliders disabled, until Enter is called.
            gameObject.SetActive(false);
        }
        /// <summary>
        /// Depends on world being set, so Initialize assigns it before any builder runs. Glowing
        /// materials get an emission of twice their base colour.
        /// </summary>
        private Material Surface(string name, Color color, bool glow = false) { var m=new Material(world.SurfaceShader){name=name,color=color}; m.SetFloat("_Glossiness",0.04f); if (glow){m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor",color*2);} return m; }
        /// <summary>
        /// With merge left true, the object is queued for CombineDecor and later destroyed. Callers
        /// may only adjust it, as the campfire logs are rotated, before that merge.
        /// </summary>
        private GameObject Piece(string name, Mesh mesh, Vector3 p, Vector3 scale, Material mat, bool merge=true) { var o=new GameObject(name); o.transform.SetParent(transform,false); o.transform.localPosition=p; o.transform.localScale=scale; var f=o.AddComponent<MeshFilter>(); f.sharedMesh=mesh; o.AddComponent<MeshRenderer>().sharedMaterial=mat; if(merge) decor.Add(f); return o; }
        private void BuildGround() {
            // Невидимая ровная опора под грунтом поляны.
            var plane = new GameObject("Надёжная опора лесной поляны"); plane.transform.SetParent(transform,false); plane.transform.localPosition=new Vector3(0,-0.45f,0); plane.AddComponent<BoxCollider>().size=new Vector3(102,0.8f,102);
            // 50 cells of 2 units per side span -50..50, which matches the invisible walls at ±50.
            // That gives 2601 vertices and 5000 triangles, within the default 16-bit index range.
            const int G=50; Vector3[] gv=new Vector3[(G+1)*(G+1)]; Vector2[] uv=new Vector2[gv.Length]; List<int> tris=new List<int>();
            for(int z=0;z<=G;z++) for(int x=0;x<=G;x++){ int i=z*(G+1)+x; gv[i]=new Vector3(x*2-G,0,z*2-G); uv[i]=new Vector2(x/(float)G,z/(float)G); }
            // Each quad is split into two triangles wound so they face upward. The row stride is
            // G+1 because each row has one more vertex than cells.
            for(int z=0;z<G;z++) for(int x=0;x<G;x++){ int i=z*(G+1)+x; tris.AddRange(new[]{i,i+G+1,i+1, i+1,i+G+1,i+G+2}); }
            var terrain=new Mesh{name="Сплошной грунт поляны"}; terrain.vertices=gv; terrain.uv=uv; terrain.SetTriangles(tris,0); terrain.RecalculateNormals(); terrain.RecalculateBounds();
            var tex=new Texture2D(256,256,TextureFormat.RGB24,true){name="Трава и земля поляны",wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear,anisoLevel=2};
            var pix=new Color[256*256];
            for(int z=0;z<256;z++) for(int x=0;x<256;x++){
                // Maps pixel 0..255 onto world -50..50 (x = 0 → -50, x = 255 → 50), so the noise
                // lines up with the ground mesh.
                float wx=x*100f/255f-50, wz=z*100f/255f-50;
                float patch=Mathf.PerlinNoise(wx*.055f+13,wz*.055f+29);
                var grass=Color.Lerp(new Color(.23f,.33f,.17f), new Color(.43f,.47f,.27f), patch);
                // The dirt patch is centred on the campfire at (0, 2). SmoothStep clamps, so path
                // = 1 within 2 units and 0 beyond 7. At a distance of 4.5, t = 0.5, path = 0.5,
                // and the dirt blend is 0.425.
                float path=1-Mathf.SmoothStep(0,1,(new Vector2(wx,wz-2).magnitude-2)/5);
                float grain=Mathf.PerlinNoise(wx*1.7f+50,wz*1.7f+100)*.035f;
                pix[z*256+x]=Color.Lerp(grass,new Color(.40f,.34f,.24f),path*.85f)+new Color(grain,grain,grain,0);
            }
            // Builds mipmaps and drops the CPU-side copy, so the texture cannot be rewritten with
            // SetPixels afterwards.
            tex.SetPixels(pix); tex.Apply(true,true);
            var mat=Surface("Лесной грунт",Color.white); mat.mainTexture=tex;
            var ground=new GameObject("Лесной грунт"); ground.transform.SetParent(transform,false); ground.AddComponent<MeshFilter>().sharedMesh=terrain; ground.AddComponent<MeshRenderer>().sharedMaterial=mat;
        }
        private void BuildForest() {
            // A fixed seed makes the forest layout identical on every run.
            var r = new System.Random(51372);
            var bark = Surface("Кора", new Color(.24f,.19f,.13f));
            var greens = new[]{Surface("Хвоя", new Color(.12f,.27f,.19f)), Surface("Листва", new Color(.22f,.36f,.20f)), Surface("Светлая листва", new Color(.32f,.43f,.23f))};
            var stone = Surface("Лесные камни", new Color(.38f,.43f,.38f));
            // Only the trees that survive the clearing check are counted, so TreeCount can be
            // lower than 180.
            for (int i = 0; i < 180; i++) {
                // Спиралевидное размещение со случайным радиусом окружает
                // поляну кольцом деревьев.
                float a = i * 2.399963f, rr = 32f + (float)r.NextDouble() * 17f;
                var p = new Vector3(Mathf.Cos(a) * rr, 0, Mathf.Sin(a) * rr);
                // A radius of at least 32 can still fall inside the clearing near the diagonals.
                // For example, at 45° with r = 32, x = z ≈ 22.6, so that tree is skipped.
                if (Mathf.Abs(p.x) < 32 && Mathf.Abs(p.z) < 29) continue;
                // Height ranges over 6..11 and crown radius over 2.5..4.2.
                float h = 6f + (float)r.NextDouble() * 5f, crown = 2.5f + (float)r.NextDouble() * 1.7f;
                // The cone has a 0.5 base radius and an apex at height 1, so the trunk is 0.65
                // wide at the base and h·0.8 tall.
                Piece("Ствол дерева", trunkMesh, p, new Vector3(.65f,h*.8f,.65f), bark);
                // Крона собирается из трёх разнесённых ярусов: дерево читается
                // с любой точки поляны, а не как один округлый комок.
                bool pine = i % 3 == 0;
                // The tiers scale by 1, 0.82 and 0.64 and sit at h·0.45, 0.63 and 0.81. For h = 10
                // they are at 4.5, 6.3 and 8.1. On broadleaf trees only the middle tier shifts
                // sideways, by crown·0.35.
                for(int tier=0; tier<3; tier++){ float shrink=1f-tier*.18f;
                    Piece(pine?"Ярус хвои":"Крона дерева", pine?trunkMesh:crownMesh, p+new Vector3(tier==1&&!pine?crown*.35f:0,h*(.45f+tier*.18f),0), pine?new Vector3(crown*shrink*2f,h*.45f,crown*shrink*2f):new Vector3(crown*shrink,h*.24f,crown*shrink), greens[i%3]); }
                // Один узкий collider на ствол: ветви не мешают проходу,
                // а сам ствол игрок обходит.
                var obstacle=new GameObject("Ствол — препятствие"); obstacle.transform.SetParent(transform,false); obstacle.transform.localPosition=p;
                // The capsule spans 0..h·0.8, matching the visible trunk. Its 0.45 radius is wider
                // than the 0.325 trunk base.
                var trunkCollider=obstacle.AddComponent<CapsuleCollider>(); trunkCollider.radius=0.45f; trunkCollider.height=h*0.8f; trunkCollider.center=Vector3.up*h*0.4f; TreeCount++;
            }
            // Мелкие кусты задают лесную плотность, но игрок может пройти между ними.
            for (int i = 0; i < 85; i++) {
                // Bushes and stones get no colliders, so they never block movement.
                float a = (float)r.NextDouble()*Mathf.PI*2, rr = 32f + (float)r.NextDouble() * 16f;
                var p = new Vector3(Mathf.Cos(a)*rr,.2f,Mathf.Sin(a)*rr);
                if (Mathf.Abs(p.x)<31 && Mathf.Abs(p.z)<27) continue;
                // i % 3 is 0 only for stones, so undergrowth uses only greens[1] and greens[2].
                if(i%3==0)Piece("Природный камень", crownMesh, p, new Vector3(1.1f,.65f,.85f), stone);
                else Piece("Подлесок", crownMesh, p + Vector3.up * .4f, new Vector3(1.3f,.8f,1.1f), greens[i%3]);
            }
        }
        private void BuildCampfire() {
            // Must match the Campfire property's offset (0, 0, 2).
            var p = new Vector3(0,0,2);
            var ash = Surface("Зола", new Color(.17f,.17f,.15f)); var rock=Surface("Камни костра", new Color(.40f,.41f,.36f)); var log=Surface("Поленья костра", new Color(.24f,.12f,.055f));
            Piece("Угли", crownMesh, p+Vector3.up*.04f, new Vector3(1.45f,.08f,1.45f), ash);
            // Twelve stones at 30° steps on a 1.25 radius ring.
            for(int i=0;i<12;i++){float a=i*Mathf.PI/6; Piece("Камень очага", crownMesh, p+new Vector3(Mathf.Cos(a)*1.25f,.16f,Mathf.Sin(a)*1.25f), new Vector3(.38f,.27f,.32f), rock);}
            // Three logs rotated 60° apart around Y and laid flat by the 90° X rotation form a
            // star over the fire; each log's base offset turns with it, so all cross the centre.
            for(int i=0;i<3;i++){var lg=Piece("Полено", trunkMesh, p+new Vector3(-.8f*Mathf.Sin(i*Mathf.PI/3),.22f,-.8f*Mathf.Cos(i*Mathf.PI/3)), new Vector3(.27f,1.65f,.27f), log); lg.transform.localRotation=Quaternion.Euler(90f,i*60,0);}            
            var fireA=Surface("Оранжевое пламя", new Color(1,.27f,.025f),true); var fireB=Surface("Сердце пламени", new Color(1,.77f,.19f),true);
            // Merging is disabled so these transforms survive CombineDecor and Update can rescale
            // them. Five flames sit 72° apart, and even indices use the orange material.
            for(int i=0;i<5;i++){float a=i*Mathf.PI*2/5; var f=Piece("Пламя костра", trunkMesh, p+new Vector3(Mathf.Cos(a)*.3f,.24f,Mathf.Sin(a)*.3f), new Vector3(.65f,1.4f,.65f), i%2==0?fireA:fireB,false); flames.Add(f.transform);}            
            fireLight=new GameObject("Свет костра").AddComponent<Light>(); fireLight.transform.SetParent(transform,false); fireLight.transform.localPosition=p+Vector3.up*2;
            fireLight.type=LightType.Point; fireLight.color=new Color(1,.54f,.18f); fireLight.range=13; fireLight.intensity=2.3f;
        }
        /// <summary>
        /// Groups queued pieces by shared material and builds one mesh per material. Vertices are
        /// expressed relative to the root, so the merged piece sits at zero with unit scale. 32-bit
        /// indices are needed because a large group can exceed 65535 vertices. The originals are
        /// destroyed, at the end of the frame, and the queue is cleared.
        /// </summary>
        private void CombineDecor() { var groups=new Dictionary<Material,List<CombineInstance>>(); foreach(var f in decor){var mat=f.GetComponent<Renderer>().sharedMaterial; if(!groups.TryGetValue(mat,out var list))groups[mat]=list=new List<CombineInstance>(); list.Add(new CombineInstance{mesh=f.sharedMesh,transform=transform.worldToLocalMatrix*f.transform.localToWorldMatrix});} foreach(var kv in groups){var m=new Mesh{name=kv.Key.name+" — объединённый лес",indexFormat=UnityEngine.Rendering.IndexFormat.UInt32}; m.CombineMeshes(kv.Value.ToArray()); Piece(m.name,m,Vector3.zero,Vector3.one,kv.Key,false);} foreach(var f in decor) Object.Destroy(f.gameObject); decor.Clear(); }
        /// <summary>
        /// SyncTransforms pushes the newly enabled colliders into physics immediately, so queries
        /// made this frame already see the ground and walls.
        /// </summary>
        public void Enter() { gameObject.SetActive(true); Physics.SyncTransforms();
            RenderSettings.ambientLight = new Color(.61f,.66f,.52f); RenderSettings.fogColor=new Color(.39f,.50f,.43f); RenderSettings.fogStartDistance=48f; RenderSettings.fogEndDistance=105f;
            if(directional!=null){directional.color=new Color(1f,.90f,.72f);directional.intensity=1.1f;} world.View.backgroundColor=RenderSettings.fogColor; world.View.fieldOfView=55f;
            // The hero's own lights are turned off while inside. Leave turns every one of them
            // back on, regardless of its earlier state.
            foreach(var l in world.Hero.GetComponentsInChildren<Light>())l.enabled=false; }
        public void Leave() { gameObject.SetActive(false); RenderSettings.ambientLight=oldAmbient; RenderSettings.fogColor=oldFog; RenderSettings.fogStartDistance=oldStart; RenderSettings.fogEndDistance=oldEnd;
            // Background and fog are restored from the saved fog colour, but the field of view is
            // set to 43 rather than a saved value.
            if(directional!=null){directional.color=oldLight;directional.intensity=oldIntensity;} world.View.backgroundColor=oldFog; world.View.fieldOfView=43f; foreach(var l in world.Hero.GetComponentsInChildren<Light>())l.enabled=true; }
        /// <summary>
        /// This runs only while the root is active. a stays within ±0.21, so flame height ranges
        /// 0.89..1.71, and each flame is phase-shifted by its index. The light varies 2.09..2.51.
        /// </summary>
        private void Update() { if (world.Paused) return; float a = Mathf.Sin(Time.time*7)*.13f + Mathf.Sin(Time.time*11)*.08f; for(int i=0;i<flames.Count;i++) flames[i].localScale=new Vector3(.65f,1.3f+a+Mathf.Sin(Time.time*9+i)*.2f,.65f); fireLight.intensity=2.3f+a; }
        /// <summary>
        /// Seven open-bottomed sides. Each triangle has its own three vertices, so
        /// RecalculateNormals yields flat, faceted shading.
        /// </summary>
        private static Mesh CreateCone() { var v=new List<Vector3>(); var t=new List<int>(); const int s=7; for(int i=0;i<s;i++){float a=i*Mathf.PI*2/s,b=(i+1)*Mathf.PI*2/s;int j=v.Count; v.AddRange(new[]{new Vector3(Mathf.Cos(a)*.5f,0,Mathf.Sin(a)*.5f),Vector3.up,new Vector3(Mathf.Cos(b)*.5f,0,Mathf.Sin(b)*.5f)}); t.AddRange(new[]{j,j+1,j+2});} var m=new Mesh{name="Семигранная форма"}; m.SetVertices(v); m.SetTriangles(t,0); m.RecalculateNormals(); return m; }
        /// <summary>
        /// Twenty triangles over 12 corner points. Each triangle gets unshared copies pushed onto
        /// the unit sphere, so the radius is 1 and the shading stays faceted.
        /// </summary>
        private static Mesh CreateCrown() { float phi=(1+Mathf.Sqrt(5))/2; var verts=new[]{new Vector3(-1,phi,0),new Vector3(1,phi,0),new Vector3(-1,-phi,0),new Vector3(1,-phi,0),new Vector3(0,-1,phi),new Vector3(0,1,phi),new Vector3(0,-1,-phi),new Vector3(0,1,-phi),new Vector3(phi,0,-1),new Vector3(phi,0,1),new Vector3(-phi,0,-1),new Vector3(-phi,0,1)}; int[] faces={0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9,5,11,4,11,10,2,10,7,6,7,1,8, 3,9,4,3,4,2,3,2,6,3,6,8,3,8,9, 4,9,5,2,4,11,6,2,10,8,6,7,9,8,1}; var v=new Vector3[faces.Length]; var t=new int[faces.Length]; for(int i=0;i<faces.Length;i++){v[i]=verts[faces[i]].normalized; t[i]=i;} var m=new Mesh{name="Гранёная лесная форма"}; m.vertices=v; m.triangles=t; m.RecalculateNormals(); return m; }
    }
}

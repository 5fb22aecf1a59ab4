/*
 * Dresses an existing character model as a gaunt ghoul. Build first switches off the renderers of
 * child objects whose names are in a fixed set. It then adds a new body object under the model and
 * fills it with procedural parts. Loft turns a list of elliptical rings into a closed tube mesh,
 * Limb stretches a three-ring loft between two points, and MeshPart attaches each mesh under a
 * parent with a material. Leg parts go under the two supplied leg transforms, so they follow those
 * transforms; every other part hangs off the new body.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gluttony.Raid
{
    public static class RaidGhoulAppearance
    {
        /// <summary>
        /// Makes a fresh material from the world's surface shader with the given name, base color
        /// and a low gloss value; each call returns a new instance, so Build's six materials are
        /// separate objects.
        /// </summary>
        private static Material Material(RaidPrototype world, string name, Color color)
        {
            var material = new Material(world.SurfaceShader) { name = name, color = color };
            material.SetFloat("_Glossiness", 0.12f); return material;
        }
        private static GameObject MeshPart(string name, Transform parent, Mesh mesh, Material material)
        {
            // Passing false to SetParent leaves the new object's local position, rotation and
            // scale at identity relative to the parent, which callers rely on before setting their
            // own local values.
            var part = new GameObject(name); part.transform.SetParent(parent, false); part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material; return part;
        }
        /// <summary>
        /// Each Vector4 is one ring: x is its height on Y, y shifts its center along Z, z is the
        /// half-width on X and w the half-depth on Z. Rings go bottom to top, and sides sets how
        /// many segments run around each ring.
        /// </summary>
        private static Mesh Loft(Vector4[] rings, int sides = 12)
        {
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            foreach (var ring in rings)
                for (var side = 0; side <= sides; side++)
                {
                    // The loop runs to sides inclusive, so every ring has sides+1 vertices and the
                    // last repeats the first position at angle 2π; with 12 sides a ring holds 13
                    // vertices and the seventh ring starts at index 78.
                    var angle = side * Mathf.PI * 2 / sides;
                    vertices.Add(new Vector3(Mathf.Cos(angle) * ring.z, ring.x, ring.y + Mathf.Sin(angle) * ring.w));
                }
            for (var ring = 0; ring < rings.Length - 1; ring++)
                for (var side = 0; side < sides; side++)
                {
                    // start is the vertex on the current ring and end the matching vertex one ring
                    // up; the two triangles close the quad between side and side+1, e.g. ring 0,
                    // side 2 with 12 sides gives 2, 15, 3 and 3, 15, 16.
                    var start = ring * (sides + 1) + side; var end = start + sides + 1;
                    triangles.AddRange(new[] { start, end, start + 1, start + 1, end, end + 1 });
                }
            // Both ends are capped by fanning from the first rim vertex of the end ring across its
            // neighbours, which closes the tube; the top fan lists its vertices in reverse order
            // so its faces point the opposite way.
            for (var side = 0; side < sides; side++)
            {
                triangles.AddRange(new[] { 0, side, side + 1 });
                var offset = (rings.Length - 1) * (sides + 1);
                triangles.AddRange(new[] { offset, offset + side + 1, offset + side });
            }
            // RecalculateNormals must come after SetTriangles, since it derives the normals from
            // the triangle list just set.
            var mesh = new Mesh { name = "Анатомия гуля" }; mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); return mesh;
        }
        private static void Limb(string name, Transform parent, Vector3 a, Vector3 b, float startRadius, float endRadius, Material mat)
        {
            // The loft runs from height 0 to 1 with a middle ring at .45 whose radius is .57 of
            // the two end radii summed, bulging slightly past their average; for .105 and .064 the
            // middle radius is about .096.
            var mesh = Loft(new[] { new Vector4(0, 0, startRadius, startRadius), new Vector4(.45f, 0, (startRadius + endRadius) * .57f, (startRadius + endRadius) * .57f), new Vector4(1, 0, endRadius, endRadius) }, 8);
            // The part sits at a, its local up axis is turned along b - a, and only Y is scaled by
            // the distance, so the tube ends exactly at b while its radii stay in model units.
            var part = MeshPart(name, parent, mesh, mat); part.transform.localPosition = a; part.transform.localRotation = Quaternion.FromToRotation(Vector3.up, b - a); part.transform.localScale = new Vector3(1, (b - a).magnitude, 1);
        }
        private static void Ear(Transform parent, int side, Material skin)
        {
            // A four-vertex tetrahedron; side is -1 or 1 and mirrors every X coordinate, and the
            // triangle list covers all four faces so the ear is closed. Mirroring flips the winding,
            // so side -1 takes the triangles reversed to keep its faces outward.
            var ear = new Mesh { name = "Заострённое ухо", vertices = new[]
            {
                new Vector3(side * .17f,1.64f,.24f), new Vector3(side*.35f,1.82f,.14f), new Vector3(side*.20f,1.78f,.20f), new Vector3(side*.19f,1.70f,.12f)
            }, triangles = new[] { 0, 1, 2, 0, 3, 1, 1, 3, 2, 0, 2, 3 } };
            if (side < 0) { var faces = ear.triangles; System.Array.Reverse(faces); ear.triangles = faces; }
            ear.RecalculateNormals();
            MeshPart("Ухо гуля", parent, ear, skin);
        }
        public static void Build(RaidPrototype world, Transform model, Transform leftLeg, Transform rightLeg)
        {
            // Matching renderers are disabled rather than destroyed, so those parts stay in the
            // hierarchy but are no longer drawn under the new body.
            var hidden = new HashSet<string> { "Таз", "Позвоночник", "Рёбра", "Череп", "Челюсть", "Плечо", "Кость ноги", "Стопа", "Глазницы", "Огонь глаз", "Плащ" };
            foreach (var renderer in model.GetComponentsInChildren<Renderer>())
                if (hidden.Contains(renderer.gameObject.name)) renderer.enabled = false;
            var body = new GameObject("Тело гуля").transform; body.SetParent(model, false);
            var skin = Material(world, "Сероватая кожа гуля", new Color(.37f, .43f, .40f));
            var bone = Material(world, "Впадины и сухожилия", new Color(.25f, .30f, .28f));
            var eye = Material(world, "Красные глаза гуля", new Color(.75f, .1f, .055f));
            // The emission keyword has to be enabled for the shader to use the dim red emission
            // color that makes the eyes glow.
            eye.EnableKeyword("_EMISSION"); eye.SetColor("_EmissionColor", new Color(.45f, .015f, .005f));
            var hollow = Material(world, "Глубокие глазницы", new Color(.07f, .09f, .08f));
            var nail = Material(world, "Когти и зубы", new Color(.58f, .61f, .51f));
            var fabric = Material(world, "Истлевшая набедренная ткань", new Color(.19f, .15f, .11f));

            MeshPart("Истощённое тело и сутулая спина", body, Loft(new[]
            {
                new Vector4(.77f,.04f,.17f,.13f), new Vector4(.91f,.03f,.22f,.15f), new Vector4(1.03f,.03f,.14f,.11f), new Vector4(1.20f,.02f,.23f,.18f),
                new Vector4(1.36f,-.01f,.29f,.20f), new Vector4(1.48f,-.04f,.24f,.21f), new Vector4(1.54f,-.01f,.10f,.12f)
            }), skin);
            Limb("Сутулая шея", body, new Vector3(0, 1.46f, -.02f), new Vector3(0, 1.68f, .23f), .105f, .09f, skin);
            MeshPart("Вытянутая голова гуля", body, Loft(new[]
            {
                new Vector4(1.48f,.32f,.10f,.12f), new Vector4(1.57f,.32f,.17f,.16f), new Vector4(1.69f,.26f,.19f,.18f),
                new Vector4(1.80f,.20f,.17f,.15f), new Vector4(1.86f,.15f,.055f,.075f)
            }), skin);
            // Everything in this loop is mirrored by side, -1 for one half and 1 for the other,
            // through multiplied X offsets.
            foreach (var side in new[] { -1, 1 })
            {
                Ear(body, side, skin);
                world.Shape("Впалая глазница", PrimitiveType.Sphere, body, new Vector3(side * .079f, 1.70f, .418f), new Vector3(.090f, .055f, .035f), hollow, false);
                world.Shape("Узкий глаз", PrimitiveType.Sphere, body, new Vector3(side * .079f, 1.70f, .439f), new Vector3(.023f, .018f, .014f), eye, false);
                Limb("Надбровная кость", body, new Vector3(side * .025f, 1.75f, .389f), new Vector3(side * .140f, 1.73f, .345f), .015f, .023f, skin);
                Limb("Клык", body, new Vector3(side * .055f, 1.58f, .47f), new Vector3(side * .055f, 1.51f, .46f), .019f, .003f, nail);
                var shoulder = new Vector3(side * .29f, 1.43f, .01f);
                var elbow = new Vector3(side * .52f, 1.00f, .08f);
                // The wrists are not mirrored: the -1 arm hangs with its wrist at height .54,
                // while the other is raised to .90 and held further forward.
                var wrist = side < 0 ? new Vector3(-.56f, .54f, .23f) : new Vector3(.52f, .90f, .29f);
                Limb("Плечо с тонкими мышцами", body, shoulder, elbow, .105f, .064f, skin);
                Limb("Длинное предплечье", body, elbow, wrist, .075f, .042f, skin);
                world.Shape("Костлявая ладонь", PrimitiveType.Sphere, body, wrist + new Vector3(0, -.055f,.035f), new Vector3(.13f,.19f,.09f), skin, false);
                for (var finger = 0; finger < 4; finger++)
                {
                    // finger - 1.5 spreads the four fingers evenly around the wrist, at X offsets
                    // of -.0465, -.0155, .0155 and .0465.
                    var a = wrist + new Vector3((finger - 1.5f) * .031f, -.11f, .055f);
                    var b = a + new Vector3(0, -.13f, .055f);
                    Limb("Длинный палец", body, a, b, .015f, .009f, skin);
                    Limb("Коготь", body, b, b + new Vector3(0, -.040f, .035f), .011f, .001f, nail);
                }
                // Each of the five ribs per side sits .043 higher and reaches .010 further outward
                // than the one before; rib 0 runs from X .025 to .190 near height 1.16, while rib
                // 4 starts at 1.332 and reaches X .230.
                for (var rib = 0; rib < 5; rib++)
                    Limb("Контур ребра под кожей", body, new Vector3(side * .025f, 1.16f + rib * .043f, .202f), new Vector3(side * (.190f + rib * .010f), 1.13f + rib * .043f, .170f), .008f, .005f, bone);
            }
            world.Shape("Впалый рот", PrimitiveType.Cube, body, new Vector3(0,1.575f,.463f), new Vector3(.18f,.025f,.022f), hollow, false);
            // Seven bumps run along the back from height 1.01 to 1.43 in steps of .07.
            for (var spike = 0; spike < 7; spike++)
                world.Shape("Позвонок под кожей", PrimitiveType.Sphere, body, new Vector3(0, 1.01f + spike * .07f, -.17f), new Vector3(.065f,.07f,.055f), bone, false);
            // Leg parts use the leg transform's local coordinates, with the foot about .77 below
            // the leg's origin.
            foreach (var leg in new[] { leftLeg, rightLeg })
            {
                Limb("Худое бедро", leg, new Vector3(0,.02f,.02f), new Vector3(0,-.34f,.15f), .10f, .07f, skin);
                Limb("Голень и сухожилия", leg, new Vector3(0,-.34f,.15f), new Vector3(0,-.75f,.025f), .074f, .045f, skin);
                world.Shape("Жилистая ступня", PrimitiveType.Sphere, leg, new Vector3(0,-.77f,.13f), new Vector3(.18f,.13f,.35f), skin, false);
                // toe - 1 gives -1, 0 and 1, so the three claws fan out from the middle, .05 apart
                // at the base and .06 apart at the tip.
                for (var toe = 0; toe < 3; toe++)
                    Limb("Коготь на ноге", leg, new Vector3((toe-1)*.05f,-.78f,.24f), new Vector3((toe-1)*.06f,-.80f,.37f), .023f, .002f, nail);
            }
            // The five strips span X -.15 to .15 around the waist; rag % 2 makes the odd ones .10
            // taller, .34 against .24.
            for (var rag = 0; rag < 5; rag++)
                world.Shape("Обрывок одежды", PrimitiveType.Cube, body, new Vector3((rag - 2) * .075f, .77f, .17f), new Vector3(.080f, .24f + rag%2*.10f, .035f), fabric, false);
        }
    }
}

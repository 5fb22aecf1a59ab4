/*
 * Draws a green ring on the ground and heals the hero while they stand inside it. Center works out
 * the ring's place from the opening state on every read. Each frame, Update moves the ring there,
 * hides it during cinematics and, while the hero is inside, passes Recovery's amount to
 * world.Heal. OnDestroy removes the ring and its material, and Initialize must run before Center
 * is read.
 */
using UnityEngine;

namespace Gluttony.Raid
{
    public sealed class RaidHealingCircles : MonoBehaviour
    {
        public const float Radius = 2f; public const float HealthFractionPerSecond = .05f;
        private RaidPrototype world; private GameObject ring; private Material material;
        public Vector3 Center
        {
            get
            {
                // Being at home takes precedence over the opening stage; during the armory stages
                // the circle sits 5 units toward -Z from the armory center, and in every other
                // case at the dungeon start.
                if (world.Opening != null && world.Opening.AtHome) return world.Home.Spawn;
                if (world.Opening != null)
                    switch (world.Opening.Stage)
                    {
                        case OpeningStage.Armory:
                        case OpeningStage.SwordChosen:
                            return world.Opening.ArmoryCenter + new Vector3(0,0,-5);
                    }
                return world.Dungeon.Start;
            }
        }

        public void Initialize(RaidPrototype raid)
        {
            world = raid;
            ring = new GameObject("Круг восстановления · 5% ХП в секунду");
            material = new Material(world.SurfaceShader) { color = new Color(.12f, .72f, .30f) }; material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", new Color(.08f,.65f,.22f));
            var line = ring.AddComponent<LineRenderer>(); line.sharedMaterial = material; line.useWorldSpace = false; line.loop = true; line.positionCount = 64; line.widthMultiplier = .09f; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            // The 64 looped points are at radius 2 in local space, so the ring moves with its
            // object when Update repositions it.
            for (var i = 0; i < 64; i++) { var angle = i * Mathf.PI * 2 / 64; line.SetPosition(i, new Vector3(Mathf.Cos(angle) * Radius, 0, Mathf.Sin(angle) * Radius)); }
        }

        public bool Contains(Vector3 point)
        {
            var delta = point - Center;
            // A point counts as inside within 2 units vertically and within Radius on the ground
            // plane, with the edge included.
            return Mathf.Abs(delta.y) < 2.0f && delta.x * delta.x + delta.z * delta.z <= Radius * Radius;
        }

        /// <summary>
        /// Heals 5% of maximum health per second, scaled by elapsed time and never negative; with a
        /// maximum of 200 and a 0.02 s frame the result is 0.2.
        /// </summary>
        public static float Recovery(float maximum, float seconds) { return maximum * HealthFractionPerSecond * Mathf.Max(0, seconds); }

        private void Update()
        {
            if (world == null || ring == null) return;
            // The ring is drawn .12 above Center, while Contains still measures from Center
            // itself.
            ring.transform.position = Center + Vector3.up * .12f;
            ring.SetActive(!world.CinematicVisible);
            if (world.Paused || world.Dead || world.CinematicVisible || !Contains(world.Hero.position)) return;
            world.Heal(Recovery(world.Progress.MaxHealth, Time.deltaTime));
        }

        private void OnDestroy()
        {
            if (ring != null) Destroy(ring); if (material != null) Destroy(material);
        }
    }
}

// Stand-in for the Unity player, not the player: builds the game's scene as Unity would load it.
using UnityEngine;

namespace Gluttony.Raid.Player
{
    public static class RaidScene
    {
        /// <summary>The scene as the engine loads it: one GameObject with RaidPrototype, its surface shader set, no sword prefab.</summary>
        public static RaidPrototype Build()
        {
            var world = new GameObject("Raid prototype").AddComponent<RaidPrototype>();
            world.SurfaceShader = Shader.Find("Standard");
            return world;
        }

        /// <summary>A fresh start of the player: BeforeSceneLoad methods, the scene, then AfterSceneLoad methods.</summary>
        public static RaidPrototype Start()
        {
            UnityHost.Reset();
            UnityHost.SceneBuilder = () => Build();
            var game = typeof(RaidPrototype).Assembly;
            UnityHost.RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad, game);
            UnityHost.LoadSceneNow();
            UnityHost.RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad, game);
            return Object.FindAnyObjectByType<RaidPrototype>();
        }
    }
}

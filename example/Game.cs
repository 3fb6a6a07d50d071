// The host's part: what BepInEx's chainloader and the game do around the two plug-ins, since
// neither can be had here. The tests start their worlds through this class too.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HeadmanPortrait;
using UnityEngine;
using UnityEngine.SceneManagement;
using VALBERA.Pinozen;
using Object = UnityEngine.Object;

namespace Example
{
    public sealed class Game : IDisposable
    {
        public const float FrameTime = 1f / 60f;
        readonly List<GameObject> prefabs = new List<GameObject>();
        public GameObject Manager { get; private set; }
        public HeadmanPortraitPlugin Ralterel { get; private set; }
        public PinozenPlugin Pinozen { get; private set; }
        public float Elapsed { get; private set; }

        /// <summary>
        /// BepInEx lives under the game root. The level is loaded, then both plug-ins are added to
        /// one manager object, as the chainloader does; their Awake runs there.
        /// </summary>
        public static Game Start(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            SceneManager.LoadScene("Level");
            var game = new Game { Manager = new GameObject("BepInEx_Manager") };
            game.Ralterel = game.Manager.AddComponent<HeadmanPortraitPlugin>();
            game.Pinozen = game.Manager.AddComponent<PinozenPlugin>();
            return game;
        }

        /// <summary>A prefab the game loads: built like an actor, then held outside any scene.</summary>
        public T Prefab<T>(Func<T> build, Func<T, GameObject> root)
        {
            T made = build();
            Resources.AddPrefab(root(made));
            prefabs.Add(root(made));
            return made;
        }

        /// <summary>Runs the player loop at 60 frames a second; the game's side acts before each frame.</summary>
        public void Run(float seconds, Action<float> gameSide = null)
        {
            for (int frame = 0, count = (int)Math.Round(seconds / FrameTime); frame < count; frame++)
            {
                gameSide?.Invoke(Elapsed);
                PlayerLoop.RunFrame(FrameTime);
                Elapsed += FrameTime;
            }
        }

        /// <summary>Quits: the manager and the loaded prefabs are destroyed at the end of the frame.</summary>
        public void Dispose()
        {
            if (Manager != null) Object.Destroy(Manager);
            foreach (GameObject prefab in prefabs) Object.Destroy(prefab);
            PlayerLoop.RunFrame(FrameTime);
        }

        public static GameObject Node(string name, Transform parent, Vector3 position)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            return go;
        }

        /// <summary>A box-shaped mesh of the given size, drawn with the material.</summary>
        public static MeshRenderer Box(GameObject go, string mesh, Vector3 center, Vector3 size, Material material)
        {
            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
                vertices[i] = center + new Vector3(((i & 1) - 0.5f) * size.x, (((i >> 1) & 1) - 0.5f) * size.y, (((i >> 2) & 1) - 0.5f) * size.z);
            var shape = new Mesh { name = mesh, vertices = vertices };
            shape.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = shape;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }

        /// <summary>A material of the game's enemy shader, whose damage flash is its colour overlay.</summary>
        public static Material EnemyMaterial(string name, string texture)
        {
            var material = new Material(Shader.Find("Game/Enemy")) { name = name };
            if (texture != null) material.SetTexture("_MainTex", new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = texture });
            material.SetColor("_ColorOverlay", Color.red);
            return material;
        }

        /// <summary>The game's flash: the overlay rises to full in 0.2 s, then fades over 0.4 s.</summary>
        public static float Flash(float sinceHit)
        {
            if (sinceHit < 0f || sinceHit > 0.6f) return 0f;
            return sinceHit < 0.2f ? sinceHit / 0.2f : 1f - (sinceHit - 0.2f) / 0.4f;
        }
    }
}

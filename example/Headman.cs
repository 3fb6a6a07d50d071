// The game's side for one Headman: its objects with the names, paths and meshes the portrait
// plug-in looks for, and a timeline of idle, chase, bite, idle and a damage flash.
using UnityEngine;

namespace Example
{
    public sealed class Headman
    {
        public GameObject Root;
        public EnemyParent Parent;
        public Material Skin;
        public Transform Visuals, BotIdle, Bite, GumBot, GumTop, Closed, HalfOpen, Chase;
        public EnemyHeadEyeTarget[] Eyes;
        public Transform[] Targets;

        /// <summary>An actor copies its prefab's names and fields, as the game's spawn does.</summary>
        public static Headman From(Headman prefab)
        {
            return Build(prefab.Root.name + "(Clone)", prefab.Parent.enemyName, prefab.Parent.enemyNameLocalized);
        }

        public static Headman Build(string name = "Headman", string enemyName = "Headman", string localized = "Headman")
        {
            var h = new Headman { Root = new GameObject(name), Skin = Game.EnemyMaterial("Headman skin", "Headman BaseColor") };
            h.Parent = h.Root.AddComponent<EnemyParent>();
            var enable = Game.Node("Enable", h.Root.transform, Vector3.zero);
            var enemy = enable.AddComponent<Enemy>();
            enable.AddComponent<EnemyHealth>().instancedMaterials.Add(h.Skin);
            h.Parent.enemyName = enemyName; h.Parent.enemyNameLocalized = localized; h.Parent.Enemy = enemy;
            var controller = Game.Node("Controller", enable.transform, Vector3.zero).AddComponent<EnemyHeadController>();
            controller.Enemy = enemy;
            h.Visuals = controller.AnimationSystem = Game.Node("Visuals", controller.transform, new Vector3(0f, 1.5f, 0f)).transform;
            controller.HairParent = Game.Node("Hair", controller.transform, new Vector3(0f, 1.9f, 0f)).transform;
            Game.Box(controller.HairParent.gameObject, "Headman Hair", Vector3.zero, new Vector3(0.6f, 0.1f, 0.6f), h.Skin);

            var anchor = Game.Node("Main Animation", h.Visuals, Vector3.zero).transform;
            var top = Path(anchor, "Top Mesh/Offset/Top Animation/Mesh");
            Game.Box(Path(top, "Enemy Head Top - Idle/Head Top").gameObject, "Head Top_Idle optimized", new Vector3(0f, 0.2f, 0f), new Vector3(0.6f, 0.4f, 0.6f), h.Skin);
            var bottom = Path(anchor, "Bot Mesh/Offset/Bot Animation/Mesh");
            h.BotIdle = Path(bottom, "Enemy Head Bot - Idle");
            Game.Box(Path(h.BotIdle, "Head Bot").gameObject, "Head Bot_Idle optimized", new Vector3(0f, -0.1f, 0f), new Vector3(0.6f, 0.2f, 0.6f), h.Skin);
            h.Bite = Path(bottom, "Enemy Head Bot - Bite");
            h.GumBot = Path(h.Bite, "Gum Bot/Gum Bot Anim");
            h.GumTop = Path(h.Bite, "Gum Top/Gum Top Anim");
            Game.Box(h.GumBot.gameObject, "Head Bot_Bite", new Vector3(0f, -0.1f, 0.1f), new Vector3(0.6f, 0.2f, 0.4f), h.Skin);
            Game.Box(h.GumTop.gameObject, "Head Top_Bite", new Vector3(0f, 0.1f, 0.1f), new Vector3(0.6f, 0.2f, 0.4f), h.Skin);
            h.Closed = Variant(bottom, "Enemy Head Bot - Closed", h.Skin);
            h.HalfOpen = Variant(bottom, "Enemy Head Bot - Half Open", h.Skin);
            h.Chase = Variant(bottom, "Enemy Head Bot - Chase", h.Skin);
            h.Show(h.BotIdle);

            // Two native eyes, left and right, each looking at its own target in front of the head.
            h.Eyes = new EnemyHeadEyeTarget[2];
            h.Targets = new Transform[2];
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -0.1f : 0.1f;
                var eye = Game.Node(i == 0 ? "Eye L" : "Eye R", h.Visuals, new Vector3(side, 0.25f, 0.3f));
                var native = eye.AddComponent<EnemyHeadEye>();
                native.EyeTarget = h.Eyes[i] = eye.AddComponent<EnemyHeadEyeTarget>();
                h.Eyes[i].Limit = new Vector2(30f, 40f); h.Eyes[i].Speed = 10f;
                native.Target = h.Targets[i] = Game.Node(i == 0 ? "Eye Target L" : "Eye Target R", h.Root.transform, new Vector3(side, 1.8f, 2f)).transform;
            }
            return h;
        }

        static Transform Path(Transform parent, string path)
        {
            foreach (string part in path.Split('/')) parent = Game.Node(part, parent, Vector3.zero).transform;
            return parent;
        }

        static Transform Variant(Transform bottom, string name, Material skin)
        {
            var variant = Game.Node(name, bottom, Vector3.zero);
            Game.Box(Game.Node("Head Bot", variant.transform, Vector3.zero), name, new Vector3(0f, -0.1f, 0f), new Vector3(0.6f, 0.2f, 0.6f), skin);
            return variant.transform;
        }

        /// <summary>The native animator shows one bottom-jaw variant at a time.</summary>
        public void Show(Transform variant)
        {
            foreach (Transform v in new[] { BotIdle, Bite, Closed, HalfOpen, Chase }) v.gameObject.SetActive(v == variant);
        }

        /// <summary>
        /// The game's side at time t: idle to 2 s, chase to 4 s, a bite whose bottom gum opens for
        /// 0.4 s and shuts at impact, idle again from 4.6 s, and a red damage flash at 5 s. The
        /// head sways throughout and the eyes follow their targets.
        /// </summary>
        public void Play(float t)
        {
            bool chase = t >= 2f && t < 4f, bite = t >= 4f && t < 4.6f;
            Show(chase ? Chase : bite ? Bite : BotIdle);
            GumBot.localRotation = Quaternion.Euler(bite && t < 4.4f ? 50f * (t - 4f) / 0.4f : 0f, 0f, 0f);
            Root.transform.localPosition = new Vector3(0.3f * Mathf.Sin(t * 3f), 0f, 0f);
            Visuals.localRotation = Quaternion.Euler(0f, 15f * Mathf.Sin(t * 2f), 0f);
            for (int i = 0; i < 2; i++)
            {
                Eyes[i].Idle = !(chase || bite);
                Targets[i].localPosition = new Vector3((i == 0 ? -0.1f : 0.1f) + Mathf.Sin(t), 1.8f, 2f);
            }
            Skin.SetFloat("_ColorOverlayAmount", Game.Flash(t - 5f));
        }
    }
}

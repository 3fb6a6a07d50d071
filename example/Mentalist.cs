// The game's side for one Mentalist: an Enemy with its EnemyFloater and the renderers, meshes
// and accessories the Pinozen plug-in looks for, and a red damage flash.
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Play writes the flash into Skin and HeadSkin; Program reads Head's mesh, Body's texture,
    /// Mask's active flag and the Faces array.
    /// </summary>
    public sealed class Mentalist
    {
        public GameObject Root, Mask;
        public EnemyFloater Floater;
        public Material Skin, HeadSkin;
        public MeshRenderer Body, Head;
        public MeshRenderer[] Faces;

        public static Mentalist Build(Vector3 position)
        {
            var m = new Mentalist { Root = new GameObject("Mentalist") };
            m.Root.transform.localPosition = position;
            m.Root.AddComponent<EnemyParent>().enemyName = "Mentalist";
            // The Enemy component sits on Enable, one level above the EnemyFloater whose enemy
            // field points back to it, and Visuals becomes the floater's animator.
            var enable = Game.Node("Enable", m.Root.transform, Vector3.zero);
            m.Floater = Game.Node("Floater", enable.transform, Vector3.zero).AddComponent<EnemyFloater>();
            m.Floater.enemy = enable.AddComponent<Enemy>();
            var visuals = Game.Node("Visuals", m.Floater.transform, Vector3.zero).transform;
            m.Floater.animator = visuals;
            m.Skin = Game.EnemyMaterial("Enemy Floater", "Enemy Floater BaseColor");
            m.HeadSkin = Game.EnemyMaterial("Enemy Floater Head", "Enemy Floater BaseColor");
            m.Body = Game.Box(Game.Node("mesh body", visuals, new Vector3(0f, 1f, 0f)), "Floater Body", Vector3.zero, new Vector3(0.5f, 0.8f, 0.3f), m.Skin);
            // A name with "_L_" gives x -0.3, else 0.3, and one with "arm" gives y 1.1, else 0.4.
            // So "mesh leg_R_01" lands at (0.3, 0.4, 0), and Substring(5) passes "leg_R_01" on to
            // Game.Box.
            foreach (string limb in new[] { "mesh arm_L_01", "mesh arm_R_01", "mesh leg_L_01", "mesh leg_R_01" })
                Game.Box(Game.Node(limb, visuals, new Vector3(limb.Contains("_L_") ? -0.3f : 0.3f, limb.Contains("arm") ? 1.1f : 0.4f, 0f)), limb.Substring(5), Vector3.zero, new Vector3(0.1f, 0.5f, 0.1f), m.Skin);
            var head = Game.Node("mesh head", visuals, new Vector3(0f, 1.8f, 0f));
            m.Head = Game.Box(head, "Floater Head", Vector3.zero, new Vector3(0.6f, 0.6f, 0.6f), m.HeadSkin);
            m.Faces = new MeshRenderer[3];
            string[] faces = { "Face Idle", "Face Attack", "Face Stun" };
            // All three faces sit at z 0.31, just past the head box's front face at 0.3, and Faces
            // keeps the order of the names array.
            for (int i = 0; i < 3; i++)
                m.Faces[i] = Game.Box(Game.Node(faces[i], head.transform, new Vector3(0f, 0f, 0.31f)), "Floater " + faces[i], Vector3.zero, new Vector3(0.4f, 0.2f, 0.01f), m.HeadSkin);
            m.Mask = Game.Node("Halloween Mask", head.transform, new Vector3(0f, 0f, 0.32f));
            // The mask has its own Standard material, which is neither Skin nor HeadSkin, so the
            // flash in Play never reaches it.
            Game.Box(Game.Node("Mask", m.Mask.transform, Vector3.zero), "Halloween Mask", Vector3.zero, new Vector3(0.5f, 0.5f, 0.05f), new Material(Shader.Find("Standard")) { name = "Halloween Mask" });
            return m;
        }

        /// <summary>The game's side at time t: a red damage flash on head and body at 5 s.</summary>
        public void Play(float t)
        {
            // Flash is given t - 5, so it receives 0 at t = 5. Body and limbs share Skin and the
            // faces share HeadSkin, so all of them flash by the same amount.
            float amount = Game.Flash(t - 5f);
            Skin.SetFloat("_ColorOverlayAmount", amount);
            HeadSkin.SetFloat("_ColorOverlayAmount", amount);
        }
    }
}

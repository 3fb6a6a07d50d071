/*
 * Runs the Pinozen plug-in end to end against a Mentalist enemy built in a World. Each test
 * advances simulated time with Run, then reads the scene, the log and the diagnostic report. Every
 * test owns its World through using or try/finally, so the world is disposed and any file removed
 * with World.Swap is restored even when an assert fails. Settings are changed through Setting, and
 * the next Run lets the plug-in react. AssertOriginal is the shared check that every change has
 * been undone.
 */
using System;
using System.Linq;
using Example;
using UnityEngine;
using VALBERA.Pinozen;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Each job of the Pinozen plug-in, run from the start as the example joins it.</summary>
    public class PinozenTests
    {
        /// <summary>
        /// Finds the orbit props by their PinozenPspMarker and the "Pinozen orbit " name prefix.
        /// The trio object shares the prefix and is left out.
        /// </summary>
        static Transform[] Props() { return Object.FindObjectsOfType<PinozenPspMarker>().Select(m => m.transform).Where(t => t.name.StartsWith("Pinozen orbit ") && t.name != "Pinozen orbit trio").ToArray(); }
        /// <summary>
        /// BepInEx's Bind returns the existing entry when the section and key are already bound.
        /// Setting Value therefore changes the plug-in's live setting, and the default passed here
        /// is ignored.
        /// </summary>
        static BepInEx.Configuration.ConfigEntry<T> Setting<T>(World w, string section, string key, T value) { return w.Game.Pinozen.Config.Bind(section, key, value, ""); }

        [Fact]
        public void ReportRecordsEachStageOnceWithPathsMasked()
        {
            using var w = new World();
            Mentalist.Build(Vector3.zero);
            // Five seconds lets every stage, from boot to orbit attachment, run at least once.
            w.Run(5f);
            string report = w.Report;
            foreach (string stage in new[] { "BOOT", "STATE", "MATCHING", "ENEMY_TYPE", "ENEMY_COUNT", "SCOPE", "RENDERERS", "MATERIAL", "SKIN_APPLIED", "HEAD_APPLIED", "HALLOWEEN_HIDDEN", "EYES_HIDDEN", "ORBIT_ATTACHED" })
                Assert.Contains("[" + stage + "] ", report);
            // ENEMY_COUNT must appear exactly once even though many frames ran.
            Assert.Single(report.Split('\n'), line => line.StartsWith("[ENEMY_COUNT] active EnemyFloater count=1"));
            Assert.Contains("plugin=<plugin>/Pinozen.dll", report);
            // No line may contain the real plugin folder path.
            Assert.DoesNotContain(World.Plugins, report);
        }

        [Fact]
        public void SkinRetexturesCopiesOfMatchingMaterialsAndSparesEffects()
        {
            using var w = new World();
            Mentalist m = Mentalist.Build(Vector3.zero);
            Material aura = Game.EnemyMaterial("Enemy Floater Aura", "Enemy Floater Aura");
            // The aura renderer's material name contains Aura. It must keep this exact material
            // while the body is given a textured copy.
            MeshRenderer effect = Game.Box(Game.Node("Psychic Aura", m.Floater.animator, Vector3.zero), "Floater Aura", Vector3.zero, Vector3.one, aura);
            w.Run(0.1f);
            Material body = m.Body.sharedMaterial;
            Assert.Equal("Enemy Floater [Pinozen texture]", body.name);
            Assert.Equal("Pinozen_Mentalist_BaseColor", body.GetTexture("_MainTex").name);
            // The original shared material still has its own texture, which shows the swap was
            // made on a copy.
            Assert.Equal("Enemy Floater BaseColor", m.Skin.GetTexture("_MainTex").name);
            Assert.Same(aura, effect.sharedMaterial);
            Assert.Equal(8, w.Count("Applied Pinozen texture: "));
        }

        [Fact]
        public void MissingTextureOnlyDescribesCandidatesKeepsTheOrbitAndIsRetriedAfter10Seconds()
        {
            // World.Swap with null makes the body texture absent until missing is disposed.
            IDisposable missing = World.Swap("Pinozen_Mentalist_BaseColor.png", null);
            World w = null;
            try
            {
                w = new World();
                Mentalist m = Mentalist.Build(Vector3.zero);
                w.Run(5f);
                // The failure is logged once across five seconds, and the report describes the
                // material the plug-in would have used.
                Assert.Equal(1, w.Count("Texture not loaded; original Mentalists remain untouched. FileNotFoundException"));
                Assert.Contains("[TEXTURE_FAILED] ", w.Report);
                Assert.Contains("[MATERIAL] path=Mentalist/Enable/Floater/Visuals/mesh body; mesh=Floater Body; slot=0; material=Enemy Floater; shader=Game/Enemy; propertyBlock=False; textures=[_MainTex:Enemy Floater BaseColor[MainTexture]]", w.Report);
                // Without the texture, the body keeps the original material and the head keeps its
                // original mesh, yet all three orbit props still attach.
                Assert.Same(m.Skin, m.Body.sharedMaterial);
                Assert.Equal("Floater Head", m.Head.GetComponent<MeshFilter>().sharedMesh.name);
                Assert.Equal(3, Props().Length);
                // Once the file is back, another 5.5 s takes the run past 10 s after the failure,
                // and the retry loads the texture.
                missing.Dispose();
                missing = null;
                w.Run(5.5f);
                Assert.Contains("Loaded Pinozen_Mentalist_BaseColor.png (512 x 512).", w.Log);
                Assert.Equal("Enemy Floater [Pinozen texture]", m.Body.sharedMaterial.name);
            }
            finally { missing?.Dispose(); w?.Dispose(); }
        }

        [Fact]
        public void ModeledHeadIsFittedToTheOriginalAndUseModeledHeadFalseGivesItBack()
        {
            using var w = new World();
            Mentalist m = Mentalist.Build(Vector3.zero);
            w.Run(0.1f);
            Mesh head = m.Head.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal("Pinozen Modeled Head", head.name);
            // The generated head is 0.6 wide, fitted to the original head.
            Assert.Equal(0.6f, head.bounds.size.x, 4);
            Assert.Equal("Pinozen Head BaseColor", m.Head.sharedMaterial.GetTexture("_MainTex").name);
            // Turning UseModeledHead off destroys the generated mesh and puts back the original
            // mesh. The head keeps the textured copy of its material.
            Setting(w, "Appearance", "UseModeledHead", true).Value = false;
            w.Run(0.1f);
            Assert.True(head == null);
            Assert.Equal("Floater Head", m.Head.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal("Enemy Floater Head [Pinozen texture]", m.Head.sharedMaterial.name);
        }

        [Fact]
        public void HeadAtlasFoundOnARetryTakesTheHeadFromItsOriginalMaterial()
        {
            // Only the head atlas is missing, so the first pass gives the head a textured copy of
            // its original material instead of the modeled head.
            IDisposable missing = World.Swap("Pinozen_Head_BaseColor.png", null);
            World w = null;
            try
            {
                w = new World();
                Mentalist m = Mentalist.Build(Vector3.zero);
                w.Run(0.1f);
                Assert.Equal("Enemy Floater Head [Pinozen texture]", m.Head.sharedMaterial.name);
                missing.Dispose();
                missing = null;
                // After 10.5 s the retry builds the modeled head. A flash set on the original
                // HeadSkin still reaches its emission in the next frame.
                w.Run(10.5f);
                Assert.Equal("Pinozen Modeled Head", m.Head.GetComponent<MeshFilter>().sharedMesh.name);
                m.HeadSkin.SetFloat("_ColorOverlayAmount", 1f);
                w.Run(0.02f);
                Assert.Equal(Color.red, m.Head.sharedMaterial.GetColor("_EmissionColor"));
                Setting(w, "Appearance", "UseModeledHead", true).Value = false;
                w.Run(0.1f);
                Assert.Equal("Enemy Floater Head [Pinozen texture]", m.Head.sharedMaterial.name);
                // Destroying the plug-in component puts back the original head material, not the
                // textured copy.
                Object.Destroy(w.Game.Pinozen);
                w.Run(0.02f);
                Assert.Same(m.HeadSkin, m.Head.sharedMaterial);
            }
            finally { missing?.Dispose(); w?.Dispose(); }
        }

        [Fact]
        public void HalloweenAccessoriesAndFaceOverlaysStayHidden()
        {
            using var w = new World();
            Mentalist m = Mentalist.Build(Vector3.zero);
            w.Run(0.1f);
            // The mask and face overlays are hidden. When the game turns them back on, they are
            // hidden again within one frame. With both settings off, they are left visible.
            Assert.False(m.Mask.activeSelf);
            Assert.All(m.Faces, f => Assert.True(f.forceRenderingOff));
            m.Mask.SetActive(true);
            m.Faces[1].forceRenderingOff = false;
            w.Run(0.02f);
            Assert.False(m.Mask.activeSelf);
            Assert.True(m.Faces[1].forceRenderingOff);
            Setting(w, "Appearance", "HideHalloweenAccessories", true).Value = false;
            Setting(w, "Appearance", "HideOriginalEyes", true).Value = false;
            w.Run(0.02f);
            Assert.True(m.Mask.activeSelf);
            Assert.All(m.Faces, f => Assert.False(f.forceRenderingOff));
        }

        [Fact]
        public void PropsOrbitTheTorsoHideWithItAndGoWithTheEnemy()
        {
            using var w = new World();
            Mentalist m = Mentalist.Build(new Vector3(3f, 0f, 0f));
            w.Run(0.1f);
            Transform[] props = Props();
            Assert.Equal(new[] { "Pinozen orbit psp", "Pinozen orbit monkey", "Pinozen orbit tung" }, props.Select(p => p.name));
            Vector3 center = m.Body.bounds.center, psp = props[0].position;
            // Offset 0.6 at the live scale 0.6 x 1.25 from the original 0.6 head, 0.15 above the torso centre.
            Assert.Equal(0.45f, new Vector3(psp.x - center.x, 0f, psp.z - center.z).magnitude, 3);
            // The prop sits about 0.15 above the torso centre, with room for the bob.
            Assert.InRange(psp.y, center.y + 0.11f, center.y + 0.19f);
            w.Run(1f);
            // After one second the prop has moved more than 0.3 along its orbit.
            Assert.True(Vector3.Distance(psp, props[0].position) > 0.3f);
            // Disabling the body renderer hides the props in the next frame, and destroying the
            // enemy root removes every marker.
            m.Body.enabled = false;
            w.Run(0.02f);
            Assert.False(props[0].gameObject.activeInHierarchy);
            Object.Destroy(m.Root);
            w.Run(0.02f);
            Assert.Empty(Object.FindObjectsOfType<PinozenPspMarker>());
        }

        [Fact]
        public void NativeDamageFlashIsCarriedOntoTheCopiesAndTheModeledHead()
        {
            using var w = new World();
            Mentalist m = Mentalist.Build(Vector3.zero);
            w.Run(0.1f);
            // With overlay amount 1 on both originals, the body copy mirrors the value. The
            // Standard head gets the full red overlay as emission and a black colour, by the blend
            // checked in the rule tests.
            m.Skin.SetFloat("_ColorOverlayAmount", 1f);
            m.HeadSkin.SetFloat("_ColorOverlayAmount", 1f);
            w.Run(0.02f);
            Assert.Equal(1f, m.Body.sharedMaterial.GetFloat("_ColorOverlayAmount"));
            Assert.Equal(Color.red, m.Head.sharedMaterial.GetColor("_EmissionColor"));
            Assert.Equal(Color.black, m.Head.sharedMaterial.GetColor("_Color"));
            Assert.Contains("[Info:Pinozen] Damage flash observed on the modeled head; native intensity=1.", w.Log);
            // After m.Play(6f) and one frame, the overlay reads 0 again. The head returns to white
            // and logs the return.
            m.Play(6f);
            w.Run(0.02f);
            Assert.Equal(0f, m.Body.sharedMaterial.GetFloat("_ColorOverlayAmount"));
            Assert.Equal(Color.white, m.Head.sharedMaterial.GetColor("_Color"));
            Assert.Contains("[Info:Pinozen] Damage flash returned to the original head appearance.", w.Log);
        }

        [Fact]
        public void OrbitSettingRebuildsThePropsAndDisablingOrDestroyingRestoresEverything()
        {
            using var w = new World();
            Mentalist m = Mentalist.Build(Vector3.zero);
            w.Run(0.1f);
            Transform first = Props()[0];
            // Changing RadiusMultiplier replaces the props instead of moving them: the first prop
            // is destroyed, and the new one sits 0.9 from its parent.
            Setting(w, "Orbit", "RadiusMultiplier", 1f).Value = 2f;
            w.Run(2f);
            Assert.True(first == null);
            Assert.Equal(0.9f, Props()[0].localPosition.magnitude, 3);
            // Disabling the plug-in restores everything within a frame. Re-enabling it applies
            // everything again, and destroying the component restores everything once more.
            Setting(w, "General", "Enabled", true).Value = false;
            w.Run(0.02f);
            AssertOriginal(m);
            Setting(w, "General", "Enabled", true).Value = true;
            w.Run(0.1f);
            Assert.Equal("Pinozen Modeled Head", m.Head.GetComponent<MeshFilter>().sharedMesh.name);
            Object.Destroy(w.Game.Pinozen);
            w.Run(0.02f);
            AssertOriginal(m);
        }

        /// <summary>
        /// Checks that the enemy looks as the game built it: original materials and mesh, mask
        /// shown, faces rendered and no orbit props left.
        /// </summary>
        static void AssertOriginal(Mentalist m)
        {
            Assert.Same(m.Skin, m.Body.sharedMaterial);
            Assert.Same(m.HeadSkin, m.Head.sharedMaterial);
            Assert.Equal("Floater Head", m.Head.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.True(m.Mask.activeSelf);
            Assert.All(m.Faces, f => Assert.False(f.forceRenderingOff));
            Assert.Empty(Props());
        }
    }
}

/*
 * Runs the whole portrait plug-in inside a simulated world with a Headman enemy, advancing time
 * and reading back the log, the scene and the renderers. It covers asset loading and retry, the
 * display name swap and restore, where the portrait sits in the hierarchy and when it is visible,
 * facial animation, tongue physics, the damage flash, and rebuilding or removal when settings
 * change or the plug-in is destroyed. Helpers find the single portrait by its marker and read
 * blend shape weights by name from its shared mesh.
 */
using System;
using System.Linq;
using Example;
using HeadmanPortrait;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Each job of the portrait plug-in, run from the start as the example joins it.</summary>
    public class HeadmanTests
    {
        /// <summary>
        /// Includes inactive renderers and leaves out everything under the portrait marker, so only
        /// Headman's own renderers remain.
        /// </summary>
        static Renderer[] Natives(Headman h) { return h.Root.transform.GetComponentsInChildren<Renderer>(true).Where(r => r.GetComponentInParent<HeadmanPortraitMarker>() == null).ToArray(); }
        /// <summary>
        /// Single also asserts that exactly one portrait exists.
        /// </summary>
        static Transform Portrait() { return Object.FindObjectsOfType<HeadmanPortraitMarker>().Single().transform; }
        static float Weight(string shape) { var skin = Portrait().GetComponent<SkinnedMeshRenderer>(); return skin.GetBlendShapeWeight(skin.sharedMesh.GetBlendShapeIndex(shape)); }

        [Fact]
        public void FailedAssetLoadLeavesHeadmanAsItWasAndIsRetriedAfter15Seconds()
        {
            using var w = new World();
            Headman h = w.Headman();
            // The small PNG fails the 2048 x 2048 check. The retry that follows succeeds, which
            // shows the swap ends with this block.
            using (World.Swap("HeadmanPortrait_BaseColor.png", World.SmallPng))
            {
                w.Run(5f, h.Play);
                Assert.Equal(1, w.Count("Portrait assets unavailable; original Headman remains visible. The face atlas must be a valid 2048 x 2048 PNG."));
                Assert.Equal("Headman", h.Parent.enemyName);
                Assert.DoesNotContain(Natives(h), r => r.forceRenderingOff);
            }
            // After 5 + 9.5 = 14.5 seconds no retry has run yet, and one more second passes the
            // 15-second mark.
            w.Run(9.5f);
            Assert.DoesNotContain("Validated animated portrait", w.Log);
            w.Run(1f);
            Assert.Contains("Validated animated portrait, jaw, two eyes, facial shapes and 2048x2048 atlas loaded; attack tongue=True", w.Log);
            Assert.Contains("Portrait attached to Headman", w.Log);
        }

        [Fact]
        public void PrefabsAndActorsShowRalterelAndRestoreGivesStockNamesBack()
        {
            using var w = new World();
            // The actor is instantiated from the prefab, and a second instance is made only after
            // the first run.
            Headman prefab = w.Game.Prefab(() => Headman.Build(), x => x.Root), actor = Headman.From(prefab);
            w.Run(0.1f);
            Assert.Contains("PREFAB; technicalName=Headman; displayName=Ralterel; localizedFallback=preserved", w.Log);
            Assert.Contains("ACTOR; technicalName=Headman(Clone); displayName=Ralterel; localizedFallback=disabled", w.Log);
            // The prefab keeps Headman as its localized fallback, while the actor's fallback is
            // cleared to null.
            Assert.Equal(("Ralterel", "Headman"), (prefab.Parent.enemyName, prefab.Parent.enemyNameLocalized));
            Assert.Equal(("Ralterel", null), (actor.Parent.enemyName, actor.Parent.enemyNameLocalized));
            Headman later = Headman.From(prefab);
            Assert.Equal("Ralterel", later.Parent.enemyName);
            // Turning the plug-in off restores the stock name on the prefab and on every instance,
            // and gives the actor its localized fallback back.
            w.Game.Ralterel.Config.Bind("General", "Enabled", true, "").Value = false;
            w.Run(0.1f);
            Assert.Equal(new[] { "Headman", "Headman", "Headman" }, new[] { prefab, actor, later }.Select(x => x.Parent.enemyName));
            Assert.Equal("Headman", actor.Parent.enemyNameLocalized);
            Assert.DoesNotContain(Natives(actor), r => r.forceRenderingOff);
        }

        [Fact]
        public void PortraitReplacesTheNativeHeadUnderItsAnchorWhileTheHeadWouldDraw()
        {
            using var w = new World();
            Headman h = w.Headman();
            w.Run(0.1f);
            Transform portrait = Portrait();
            Assert.Equal("Main Animation", portrait.parent.name);
            Assert.True(portrait.IsChildOf(h.Root.transform));
            // Native height 0.6 over reference height 1, centred on the native 0.1 less 0.5 x 0.6.
            Assert.Equal(0.6f, portrait.localScale.x, 4);
            // The reference centre of 0.5 comes from the assets test.
            Assert.Equal(-0.2f, portrait.localPosition.y, 4);
            // Eight native renderers are forced off while the portrait draws.
            Assert.Equal(8, Natives(h).Count(r => r.forceRenderingOff));
            var skin = portrait.GetComponent<SkinnedMeshRenderer>();
            Assert.True(skin.enabled);
            // Turning the natives off by hand turns the portrait's renderer off within 0.05
            // seconds.
            foreach (Renderer r in Natives(h)) r.enabled = false;
            w.Run(0.05f);
            Assert.False(skin.enabled);
        }

        [Fact]
        public void FaceFollowsTheNativeChaseBiteAndEyeTargetsAndBlinks()
        {
            using var w = new World();
            Headman h = w.Headman();
            float alert = 0f;
            // Keeps the peak Alert weight seen after 2.5 seconds.
            w.Run(3f, t => { h.Play(t); if (t > 2.5f) alert = Math.Max(alert, Weight("Alert")); });
            Transform jaw = Portrait().Find("HeadmanPortrait Jaw"), eye = Portrait().Find("HeadmanPortrait EyeLeft");
            // The jaw angle is expected to be the 0.72 opening times 30 degrees, which is 21.6
            // degrees.
            Assert.Equal(0.72f * 30f, Quaternion.Angle(jaw.localRotation, Quaternion.identity), 1);
            // The tongue opening of 0.92 shows up as a blend shape weight of 92.
            Assert.Equal(92f, Weight("TongueOut"), 0);
            Assert.True(alert > 90f);
            Assert.True(Quaternion.Angle(eye.localRotation, Quaternion.identity) > 5f);
            // The jaw is still open after 1.3 more seconds and fully shut 0.25 seconds later, with
            // the tongue back in.
            w.Run(1.3f, h.Play);
            Assert.True(Quaternion.Angle(jaw.localRotation, Quaternion.identity) > 0.2f * 30f);
            w.Run(0.25f, h.Play);
            Assert.Equal(0f, Quaternion.Angle(jaw.localRotation, Quaternion.identity), 3);
            Assert.Equal(0f, Weight("TongueOut"));
            w.Run(3f, h.Play);
            // Each milestone is logged exactly once over the whole run.
            foreach (string line in new[] { "Facial chase pose observed", "Facial jaw opening observed", "Facial tongue extension observed", "Facial jaw closure observed",
                "Facial tongue retraction observed", "Facial blink completed on both eyelids" })
                Assert.Equal(1, w.Count(line));
        }

        [Fact]
        public void TongueTipHangsOnItsSpringAndFluttersWhileFarOutThenStops()
        {
            using var w = new World();
            Headman h = w.Headman();
            float down = 0f, right = 0f, left = 0f;
            // Tracks the peak flex weights after 2.5 seconds, while the tongue is out.
            w.Run(4f, t => { h.Play(t); if (t > 2.5f) { down = Math.Max(down, Weight("TongueFlexDown")); right = Math.Max(right, Weight("TongueFlexRight")); left = Math.Max(left, Weight("TongueFlexLeft")); } });
            Assert.True(down > 30f, "gravity pulls the tip down: " + down);
            Assert.True(right > 15f && left > 15f, "wind flutters both ways: " + right + " " + left);
            // The tip is simulated only while the tongue is out, and it turns kinematic again once
            // the tongue is back in.
            Rigidbody tip = Object.FindObjectsOfType<Rigidbody>().Single(b => b.name == "Tongue tip");
            Assert.False(tip.isKinematic);
            w.Run(2f, h.Play);
            Assert.True(tip.isKinematic);
            // Once retracted, every flex shape is back at zero.
            Assert.All(TonguePhysicsMath.ShapeNames, shape => Assert.Equal(0f, Weight(shape)));
            Assert.Contains("Tongue PhysX retraction observed", w.Log);
        }

        [Fact]
        public void NativeDamageFlashShowsOnThePortraitsOwnMaterialsAndFades()
        {
            using var w = new World();
            Headman h = w.Headman();
            w.Run(0.1f);
            // The portrait draws with its own material copy, tagged in its name, rather than the
            // native one.
            Material face = Portrait().GetComponent<SkinnedMeshRenderer>().sharedMaterials[0];
            Assert.Equal("HeadmanPortrait face [native flash]", face.name);
            // Raising the overlay on the native skin turns the portrait face black with red
            // emission within 0.05 seconds, and clearing it brings back white.
            h.Skin.SetFloat("_ColorOverlayAmount", 1f);
            w.Run(0.05f);
            Assert.Equal(Color.black, face.GetColor("_Color"));
            Assert.Equal(Color.red, face.GetColor("_EmissionColor"));
            h.Skin.SetFloat("_ColorOverlayAmount", 0f);
            w.Run(0.05f);
            Assert.Equal(Color.white, face.GetColor("_Color"));
            Assert.Equal(1, w.Count("Native red damage flash observed on Ralterel"));
            Assert.Equal(1, w.Count("Native red damage flash completed on Ralterel"));
            // Destroying the plug-in also destroys the copied material, which == null then
            // reports.
            Object.Destroy(w.Game.Ralterel);
            w.Run(0.05f);
            Assert.True(face == null);
        }

        [Fact]
        public void ScaleChangedWhileRunningReappliesAndDestroyingThePluginRestoresEverything()
        {
            using var w = new World();
            Headman h = w.Headman();
            w.Run(0.1f);
            Transform first = Portrait();
            // Changing the scale to 2 rebuilds the portrait: the old one is destroyed and the new
            // one gets a scale of 0.6 x 2 = 1.2.
            w.Game.Ralterel.Config.Bind("Appearance", "Scale", 1f, (BepInEx.Configuration.ConfigDescription)null).Value = 2f;
            w.Run(0.1f);
            Assert.True(first == null);
            Assert.Equal(1.2f, Portrait().localScale.x, 4);
            // Destroying the plug-in removes every portrait, shows the native renderers again and
            // gives the stock name back.
            Object.Destroy(w.Game.Ralterel);
            w.Run(0.05f);
            Assert.Empty(Object.FindObjectsOfType<HeadmanPortraitMarker>());
            Assert.DoesNotContain(Natives(h), r => r.forceRenderingOff);
            Assert.Equal("Headman", h.Parent.enemyName);
        }
    }
}

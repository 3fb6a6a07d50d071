/*
 * Checks the rules behind Pinozen's jobs one at a time, outside any running enemy: building prop
 * assets, choosing the albedo property, matching names, walking a scoped tree, planning runtime
 * work, bridging the damage flash, writing the report, and validating models and layouts. Each
 * validator theory loads a shipped JSON file through Read and validates it once first. It then
 * breaks a single field and expects the exact InvalidDataException message. The shipped files are
 * the valid baseline, and each case tests exactly one rule. All files come from the folder named
 * by World.Plugins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VALBERA.Pinozen;
using Xunit;
using HeadModelData = VALBERA.Pinozen.HeadModelData;
using HeadValidation = VALBERA.Pinozen.HeadValidation;

namespace Tests
{
    /// <summary>The rules Pinozen's jobs rest on, with the shipped files as the valid cases.</summary>
    public class PinozenRuleTests
    {
        /// <summary>
        /// Reads the named file from the World.Plugins folder as text and parses it into T with
        /// PspJson.
        /// </summary>
        static T Read<T>(string file) { return PspJson.Read<T>(File.ReadAllText(Path.Combine(World.Plugins, file))); }
        /// <summary>
        /// The third constructor argument is true exactly when a texture name is given, so
        /// C("_MainTex", null) describes a slot with no texture. The main flag marks the shader's
        /// main texture.
        /// </summary>
        static AlbedoCandidate C(string property, string texture, bool main = false) { return new AlbedoCandidate(property, texture, texture != null, main); }

        [Fact]
        public void PropAssetsBuildMeshesAndMaterialsFromTheModelFile()
        {
            // Builds the PSP prop from its model file. The asserts pin the result: one child named
            // PSP on the layer passed to Create, a four-vertex mesh, and a Standard material whose
            // colour, gloss and emission come from the file.
            PspAssets assets = PspAssets.Load(World.Plugins, "pinozen_psp.mesh.json");
            Assert.Equal("Standard", assets.ShaderName);
            GameObject made = assets.Create(new GameObject("owner").transform, 3);
            Transform child = made.transform.GetChild(0);
            Mesh mesh = child.GetComponent<MeshFilter>().sharedMesh;
            Material material = child.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal(("PSP", 3, "Pinozen PSP PSP", 4), (child.name, child.gameObject.layer, mesh.name, mesh.vertexCount));
            // The sizes are compared as strings, which round to Unity's display precision, so tiny
            // float error does not fail the test. The z size of 0 shows the mesh is flat.
            Assert.Equal(new Vector3(0.34f, 0.14f, 0f).ToString(), mesh.bounds.size.ToString());
            Assert.Equal(new Color(0.05f, 0.05f, 0.05f, 1f), material.GetColor("_Color"));
            Assert.Equal(0.4f, material.GetFloat("_Glossiness"), 5);
            Assert.True(material.IsKeywordEnabled("_EMISSION"));
            assets.Dispose();
            // Dispose destroys the mesh and material, but Unity finishes a Destroy only after the
            // frame. One frame must therefore run before the overloaded == reports both as null.
            PlayerLoop.RunFrame(0.02f);
            Assert.True(mesh == null && material == null);
        }

        [Fact]
        public void AlbedoSelectorPrefersFloaterBaseColorThenCommonNamesAndRefusesMaps()
        {
            // A texture named Floater_BaseColor wins over the common _MainTex name, whatever
            // property carries it.
            Assert.Equal("_Tint", AlbedoSelector.Select(new[] { C("_MainTex", "a"), C("_Tint", "Floater_BaseColor") }, ""));
            // When two common names both hold a texture, _MainTex ranks above _BaseMap.
            Assert.Equal("_MainTex", AlbedoSelector.Select(new[] { C("_BaseMap", "b"), C("_MainTex", "a") }, ""));
            // A common name with no texture gives way to another common name that has one.
            Assert.Equal("_BaseMap", AlbedoSelector.Select(new[] { C("_MainTex", null), C("_BaseMap", "b") }, ""));
            // The main-texture flag makes an unrecognized property eligible.
            Assert.Equal("_Surface", AlbedoSelector.Select(new[] { C("_Surface", "s", true) }, ""));
            // An unrecognized property with a texture still loses to an empty _MainTex.
            Assert.Equal("_MainTex", AlbedoSelector.Select(new[] { C("_Detail", "d"), C("_MainTex", null) }, ""));
            // Normal maps are never chosen, even under _MainTex, so the result is null rather than
            // a wrong map.
            Assert.Null(AlbedoSelector.Select(new[] { C("_BumpMap", "n"), C("_MainTex", "Floater_Normal") }, ""));
            // An explicit property name is trimmed and overrides the ranking. If that name is
            // absent, the result is null and nothing else is tried.
            Assert.Equal("_Tint", AlbedoSelector.Select(new[] { C("_MainTex", "a"), C("_Tint", "t") }, " _Tint "));
            Assert.Null(AlbedoSelector.Select(new[] { C("_MainTex", "a") }, "_Missing"));
            Assert.True(AlbedoSelector.Recognized(C("_DiffuseColorTex", "x")));
            Assert.False(AlbedoSelector.Recognized(C("_Other", "Other")));
        }

        [Fact]
        public void SkinMatcherComparesLettersAndDigitsAndExclusionWins()
        {
            // Normalize lowercases and keeps only letters and digits, so spaces and underscores
            // vanish.
            Assert.Equal("meshhandr01", SkinMatcher.Normalize("Mesh Hand_R 01"));
            // The token list splits on commas. "enemy floater" normalizes to a substring of
            // "enemyfloaterinstance", so it matches.
            Assert.True(SkinMatcher.AnyTokenMatches("aura, enemy floater", "Enemy_Floater (Instance)"));
            // A list holding only separators yields no tokens and so matches nothing.
            Assert.False(SkinMatcher.AnyTokenMatches(" ; ", "anything"));
            // A name that matches both lists is refused, because the exclusion wins.
            Assert.False(SkinMatcher.IsTarget("enemy floater", "aura", "Enemy Floater Aura"));
            Assert.True(SkinMatcher.IsTarget("enemy floater", "aura", "Enemy Floater"));
        }

        [Fact]
        public void ImportedAndOriginalNamesSurviveCloneAndIndexSuffixes()
        {
            // Trailing (Clone) and index suffixes are removed before normalizing, which leaves
            // "meshhandl".
            Assert.Equal("meshhandl", ImportedNames.Normalize("mesh hand_L (Clone) (1)"));
            Assert.True(ImportedNames.IsBody("mesh body_01 (Instance)"));
            // Only body names followed by a number or instance suffix count. "mesh body part" does
            // not.
            Assert.False(ImportedNames.IsBody("mesh body part"));
            Assert.True(ImportedNames.IsHand("Hand Left", true) && ImportedNames.IsHand("mesh hand_R", false));
            // Original mesh names are known only for specific indices: arm_L_01 is known, arm_L_03
            // is not. Clone suffixes are ignored.
            Assert.True(OriginalMeshes.IsKnown("mesh arm_L_01 (Clone)"));
            Assert.True(OriginalMeshes.IsKnown("mesh finger_R_04_03"));
            Assert.True(OriginalMeshes.IsKnown("Face Stun"));
            Assert.False(OriginalMeshes.IsKnown("mesh arm_L_03"));
            Assert.False(OriginalMeshes.IsKnown("Liquid Orb"));
        }

        [Fact]
        public void ScopedTraversalDropsForeignAndAccessorySubtreesAndRefusesOverflow()
        {
            // root holds body (with head), a foreign "other enemy" (with its head) and an
            // accessory "prop" (with psp). Cutting the foreign and accessory subtrees leaves root,
            // body and head.
            var tree = new Dictionary<string, string[]> { ["root"] = new[] { "body", "other enemy", "prop" }, ["body"] = new[] { "head" }, ["other enemy"] = new[] { "its head" }, ["prop"] = new[] { "psp" } };
            Func<string, IEnumerable<string>> children = n => tree.TryGetValue(n, out string[] c) ? c : new string[0];
            List<string> scope = ScopedTraversal.Collect(new[] { "root" }, children, n => n == "other enemy", n => n == "prop");
            // The names are sorted because Collect's order is not part of the rule.
            Assert.Equal(new[] { "body", "head", "root" }, scope.OrderBy(n => n));
            // With no filters all seven nodes are reachable, which is more than the limit of 3
            // passed last. Collect throws instead of returning a partial scope.
            Assert.Throws<InvalidOperationException>(() => ScopedTraversal.Collect(new[] { "root" }, children, n => false, n => false, 3));
            // a and b are each other's parent, and HasBlockedAncestor counts that loop as blocked.
            // The chain from head ends at root, whose parent is null.
            var parents = new Dictionary<string, string> { ["a"] = "b", ["b"] = "a", ["head"] = "body", ["body"] = "root" };
            Func<string, string> parent = n => parents.TryGetValue(n, out string p) ? p : null;
            Assert.True(ScopedTraversal.HasBlockedAncestor("a", parent, n => false, n => false));
            Assert.True(ScopedTraversal.HasBlockedAncestor("head", parent, n => n == "root", n => false));
            Assert.False(ScopedTraversal.HasBlockedAncestor("head", parent, n => false, n => false));
        }

        [Fact]
        public void WorkPlanLoadsFirstAndAppliesOnlyOnceLoaded()
        {
            // When the first flag is false, every job is off whatever the other flags say.
            RuntimeWorkPlan off = RuntimeWorkPlan.Create(false, true, true, true);
            Assert.False(off.Scan || off.LoadTexture || off.LoadPsp || off.ApplySkin || off.AttachPsp);
            // With the second flag false, the plan scans and loads the texture and the PSP, but
            // applies and attaches nothing until loading is done.
            RuntimeWorkPlan loading = RuntimeWorkPlan.Create(true, false, true, false);
            Assert.True(loading.Scan && loading.LoadTexture && loading.LoadPsp && !loading.ApplySkin && !loading.AttachPsp);
            // With the second flag true and the third false, the plan skips loading and applies
            // the skin. The PSP stays unattached even though the fourth flag is true.
            RuntimeWorkPlan ready = RuntimeWorkPlan.Create(true, true, false, true);
            Assert.True(ready.ApplySkin && !ready.LoadTexture && !ready.LoadPsp && !ready.AttachPsp);
        }

        [Fact]
        public void DamageFlashBridgeCopiesTheOverlayOrBlendsItIntoColourAndEmission()
        {
            // native uses the game's enemy shader and copy shares it, so the overlay can be copied
            // across directly. modeled uses Standard, so the overlay has to be blended into _Color
            // and _EmissionColor.
            Material native = new Material(Shader.Find("Game/Enemy")), copy = new Material(native), modeled = new Material(Shader.Find("Standard"));
            modeled.SetColor("_Color", new Color(1f, 1f, 1f, 0.5f));
            var logged = new List<string>();
            var toCopy = new DamageFlashBridge(native, copy, null);
            // Only this bridge has a logger; toCopy passes null.
            var toModeled = new DamageFlashBridge(native, modeled, logged.Add);
            native.SetColor("_ColorOverlay", Color.red);
            native.SetFloat("_ColorOverlayAmount", 0.5f);
            toCopy.Update(); toModeled.Update();
            Assert.Equal((Color.red, 0.5f), (copy.GetColor("_ColorOverlay"), copy.GetFloat("_ColorOverlayAmount")));
            // Amount 0.5 on a white colour with alpha 0.5 gives each RGB channel 1 x (1 - 0.5) =
            // 0.5, and the alpha is kept. The emission is red 1 x 0.5 = 0.5 with alpha 1.
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 0.5f), modeled.GetColor("_Color"));
            Assert.Equal(new Color(0.5f, 0f, 0f, 1f), modeled.GetColor("_EmissionColor"));
            // A NaN overlay is not applied, and the modeled colour goes back to its starting (1,
            // 1, 1, 0.5).
            native.SetColor("_ColorOverlay", new Color(float.NaN, 0f, 0f));
            toModeled.Update();
            Assert.Equal(new Color(1f, 1f, 1f, 0.5f), modeled.GetColor("_Color"));
            // Three entries have been logged by this point. The two bridges built next add none:
            // one maps a material onto itself, and the other's source is the modeled material.
            Assert.Equal(3, logged.Count);
            new DamageFlashBridge(native, native, logged.Add);
            new DamageFlashBridge(modeled, copy, logged.Add);
            Assert.Equal(3, logged.Count);
        }

        [Fact]
        public void ReportMasksPathsWritesOnceKeysOnceAndStopsAtOneMebibyte()
        {
            string file = Path.GetTempFileName();
            try
            {
                // The report replaces the plugin folder with <plugin> and the game folder with
                // <game>. It turns line breaks into spaces, so each entry stays on one line.
                var report = new DiagnosticReport(file, "/game", "/game/BepInEx/plugins");
                Assert.Equal("<plugin>/a.dll in <game> x", report.Sanitize("/game/BepInEx/plugins/a.dll in /game\nx"));
                // Keys are deduplicated per tag. The second A entry with key k is dropped, but the
                // B entry with the same key is still written.
                report.Write("A", "one", "k"); report.Write("A", "two", "k"); report.Write("B", "three", "k");
                Assert.Equal(new[] { "[A] one", "[B] three" }, File.ReadAllLines(file));
                // 20000 entries of about 100 characters would come to roughly 2 MB. The file
                // instead stops within 256 bytes below 1 MiB (1048576 bytes) and ends with a LIMIT
                // line.
                for (int i = 0; i < 20000; i++) report.Write("BULK", new string('x', 100));
                Assert.InRange(new FileInfo(file).Length, 1048576 - 256, 1048576);
                Assert.StartsWith("[LIMIT] Diagnostic report reached 1 MiB", File.ReadAllLines(file).Last());
            }
            finally { File.Delete(file); }
        }

        [Theory]
        [InlineData("schema", "Unsupported PSP model schema.")]
        [InlineData("colour", "PSP color outside 0..1.")]
        [InlineData("outside", "PSP vertex lies outside declared bounds.")]
        [InlineData("material index", "Invalid PSP material index.")]
        [InlineData("index", "PSP triangle index is out of bounds.")]
        [InlineData("inward", "Orbit model has inward or degenerate triangles.")]
        [InlineData("off centre", "Orbit payload geometry must be centered by the scene exporter.")]
        public void PropModelsAreRefusedOnABrokenRule(string fault, string message)
        {
            // The shipped tung model is validated first, so any throw below comes from the single
            // field the case breaks.
            PspModelData model = Read<PspModelData>("pinozen_tung.mesh.json");
            OrbitGeometry.ValidateModel(model);
            PspMeshData mesh = model.meshes[0];
            // The faults are: schema 2, a colour channel of 1.5, a vertex coordinate of -1,
            // material index 1, triangle index 4, a reversed 0-2-1 winding, and a bounds minimum
            // of -1 that moves the box off centre.
            switch (fault)
            {
                case "schema": model.schema = 2; break;
                case "colour": model.materials[0].color[1] = 1.5f; break;
                case "outside": mesh.vertices[0] = -1f; break;
                case "material index": mesh.material = 1; break;
                case "index": mesh.triangles[2] = 4; break;
                case "inward": mesh.triangles = new[] { 0, 2, 1 }; break;
                case "off centre": model.bounds.min[0] = -1f; break;
            }
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => OrbitGeometry.ValidateModel(model)).Message);
        }

        [Theory]
        [InlineData("id", "Unknown orbit accessory id: psp2")]
        [InlineData("duplicate", "Orbit layout: duplicate prop id")]
        [InlineData("rotation", "Orbit layout: rotation must be a unit quaternion")]
        [InlineData("mirrored", "Orbit layout: prop scale must be positive; mirrored geometry must be baked by exporter")]
        [InlineData("frame", "Orbit layout: invalid reference frame")]
        [InlineData("speed", "Orbit layout: invalid orbit speed")]
        public void OrbitLayoutIsRefusedOnABrokenRule(string fault, string message)
        {
            // The shipped layout is validated first. Each case then breaks one rule.
            OrbitLayoutData layout = Read<OrbitLayoutData>("pinozen_orbit.layout.json");
            OrbitLayoutValidation.Validate(layout);
            switch (fault)
            {
                case "id": layout.props[0].id = "psp2"; break;
                case "duplicate": layout.props[1].id = "psp"; break;
                // The quaternion (0, 0, 0.5, 0.5) has length about 0.71, so it is not a unit
                // quaternion.
                case "rotation": layout.props[0].rotation = new[] { 0f, 0f, 0.5f, 0.5f }; break;
                case "mirrored": layout.props[2].scale[0] = -1f; break;
                // The up axis (0, 0.1, 1) is not a unit vector, so the reference frame is refused.
                case "frame": layout.canonicalUpInHead = new[] { 0f, 0.1f, 1f }; break;
                case "speed": layout.degreesPerSecond = 400f; break;
            }
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => OrbitLayoutValidation.Validate(layout)).Message);
        }

        [Theory]
        [InlineData("schema", "unsupported schema; use the outward-facing head export from 0.5.1 or newer.")]
        [InlineData("flat", "invalid reference bounds.")]
        [InlineData("far", "vertex outside safe calibrated extent.")]
        [InlineData("uv", "UV outside baked atlas.")]
        [InlineData("inward", "inward-facing or degenerate triangle.")]
        public void HeadModelIsRefusedOnABrokenRule(string fault, string message)
        {
            // The head faults are: schema 1, a reference bounds maximum z of -0.5, a vertex at
            // -1.6, a UV of 1.5, and a reversed winding.
            HeadModelData head = Read<HeadModelData>("pinozen_head.mesh.json");
            HeadValidation.Validate(head);
            switch (fault)
            {
                case "schema": head.schema = 1; break;
                case "flat": head.referenceBounds.max[2] = -0.5f; break;
                case "far": head.mesh.vertices[0] = -1.6f; break;
                case "uv": head.mesh.uv[1] = 1.5f; break;
                case "inward": head.mesh.triangles = new[] { 0, 2, 1 }; break;
            }
            // HeadValidation starts every message with "Head: ".
            Assert.Equal("Head: " + message, Assert.Throws<InvalidDataException>(() => HeadValidation.Validate(head)).Message);
        }

        [Fact]
        public void OrbitGeometryTurnsBobsScalesAndRefusesOddSettings()
        {
            // 10 s at 45 degrees per second is 450 degrees, which wraps to 90. With the speed
            // negated it wraps to -90, so the sign is kept.
            Assert.Equal(90.0, OrbitGeometry.Angle(10.0, 45f), 6);
            Assert.Equal(-90.0, OrbitGeometry.Angle(10.0, -45f), 6);
            // At time 0 every index sits at zero bob. At 45, index 0 reaches the full 0.1
            // amplitude.
            Assert.All(new[] { 0, 1, 2 }, i => Assert.Equal(0f, OrbitGeometry.Bob(0.0, 0.1f, i), 6));
            Assert.Equal(0.1f, OrbitGeometry.Bob(45.0, 0.1f, 0), 6);
            // Extents of 0.8 leave the scale at 0.5. Extents of 1.6 in magnitude, the negative one
            // counted by its size, double it to 1. All-zero extents cannot be calibrated and
            // throw.
            Assert.Equal(0.5f, OrbitGeometry.CalibratedScale(0.5f, 0.8f, 0.8f, 0.8f), 6);
            Assert.Equal(1f, OrbitGeometry.CalibratedScale(0.5f, -1.6f, 1.6f, 1.6f), 6);
            Assert.Throws<InvalidDataException>(() => OrbitGeometry.CalibratedScale(0.5f, 0f, 0f, 0f));
            // These settings pass. A first value of 0.2 with a zero last value is refused, as is a
            // NaN.
            OrbitGeometry.ValidateSettings(0.25f, 4f, -4f, 2f);
            Assert.Throws<InvalidDataException>(() => OrbitGeometry.ValidateSettings(0.2f, 1f, 1f, 0f));
            Assert.Throws<InvalidDataException>(() => OrbitGeometry.ValidateSettings(1f, 1f, 1f, float.NaN));
        }
    }
}

/*
 * Checks the pure rules of the portrait plug-in against the shipped head model, one rule at a time
 * and without a running world. The model is read from the plug-in folder, and each theory case
 * breaks exactly one rule so that validation must name it. The other tests feed hand-picked
 * numbers to the calibration, facial motion, tongue physics and name policy helpers. Together
 * these numbers set out the ranges, clamps and fallbacks the runtime jobs depend on.
 */
using System;
using System.IO;
using System.Linq;
using HeadmanPortrait;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The rules the portrait's jobs rest on, with the shipped model as the valid case.</summary>
    public class HeadmanRuleTests
    {
        /// <summary>
        /// Reads and parses the file again on every call, so each test starts from its own parse.
        /// </summary>
        static HeadModelData Model() { return ModelJson.Read<HeadModelData>(File.ReadAllText(Path.Combine(World.Plugins, "headman_portrait.mesh.json"))); }
        /// <summary>
        /// Single throws when the name is missing or appears twice, so these lookups also need each
        /// named shape to appear exactly once.
        /// </summary>
        static FacialBlendShapeData Shape(HeadModelData m, string name) { return m.blendShapes.Single(s => s.name == name); }

        [Fact]
        public void AssetsBuildTheSkinnedHeadWithItsShapesFromTheShippedFiles()
        {
            // The using declaration disposes the loaded assets when the test ends.
            using var assets = new PortraitAssets();
            assets.Load(World.Plugins);
            Assert.True(assets.Ready);
            Assert.Equal(10, assets.Mesh.blendShapeCount);
            // The expected layout has ten shapes, with TongueOut at index 3 and the six tongue
            // flex shapes at indices 4 to 9.
            Assert.Equal(new[] { 4, 5, 6, 7, 8, 9 }, assets.TongueFlexIndices);
            Assert.Equal(3, assets.TongueOutIndex);
            Assert.Equal(2, assets.Eyes.Length);
            Assert.Equal(1, assets.Mesh.boneWeights[4].weight1);
            // The animated bounds grow by the jaw swing and every shape at full strength.
            Assert.True(assets.AnimatedBounds.size.y > assets.Mesh.bounds.size.y);
            // The two sides are compared as formatted strings rather than through Vector3
            // equality.
            Assert.Equal(new Vector3(0f, 0.5f, 0f).ToString(), assets.ReferenceCenter.ToString());
        }

        [Fact]
        public void ShippedModelIsValid() { HeadValidation.Validate(Model()); }

        [Theory]
        [InlineData("one eye", "exactly two animated eyes are required.")]
        [InlineData("all on the jaw", "jaw must contain moving and fixed vertices.")]
        [InlineData("long axis", "jaw axis is not unit length.")]
        [InlineData("inward triangle", "inward-facing or degenerate triangle.")]
        [InlineData("flex off its axis", "Tongue flex must follow its canonical axis.")]
        [InlineData("flex reversed", "Tongue flex direction is reversed.")]
        [InlineData("flex loose", "Tongue physics must be fully attached to the jaw.")]
        [InlineData("flex uneven", "Tongue flex axes must use the same distal influence.")]
        [InlineData("no physics", "Tongue flex requires physics calibration.")]
        [InlineData("duplicate shape", "invalid or duplicate facial shape.")]
        [InlineData("huge radius", "Unsafe tongue physics radius.")]
        public void HeadValidationRefusesABrokenRule(string fault, string message)
        {
            HeadModelData m = Model();
            // Each case changes one field of a valid model, so only the named rule can fail.
            switch (fault)
            {
                case "one eye": m.eyes = m.eyes.Take(1).ToArray(); break;
                // Setting every jaw weight to 1 leaves no fixed vertex.
                case "all on the jaw": m.jaw.weights = m.jaw.weights.Select(_ => 1f).ToArray(); break;
                // The length is sqrt(1 + 0.04), about 1.02, which is not 1.
                case "long axis": m.jaw.axis = new[] { 1f, 0.2f, 0f }; break;
                // A single triangle with its winding swapped.
                case "inward triangle": m.mesh.triangles = new[] { 0, 2, 1 }; break;
                case "flex off its axis": Shape(m, "TongueFlexRight").deltaVertices[31] = 0.01f; break;
                case "flex reversed": Shape(m, "TongueFlexLeft").deltaVertices[30] = 0.1f; break;
                // A tongue vertex that is 0.98 on the jaw is no longer fully attached.
                case "flex loose": m.jaw.weights[10] = 0.98f; break;
                case "flex uneven": Shape(m, "TongueFlexUp").deltaVertices[31] = 0.05f; break;
                // A model that has flex shapes but no physics block.
                case "no physics": m.tonguePhysics = null; break;
                // Renaming Alert to BlinkLeft leaves two shapes with the same name.
                case "duplicate shape": Shape(m, "Alert").name = "BlinkLeft"; break;
                case "huge radius": m.tonguePhysics.maxOffset = 0.2f; break;
            }
            // Every message carries the "Head: " prefix and is raised as InvalidDataException.
            Assert.Equal("Head: " + message, Assert.Throws<InvalidDataException>(() => HeadValidation.Validate(m)).Message);
        }

        [Fact]
        public void CalibrationFitsTheUnionOfTheIdleMeshesAndRefusesOddSizes()
        {
            float[] zero = { 0f, 0f, 0f };
            // Read as centre and half-extent pairs, the first mesh spans y 0.2 to 0.6 and the
            // second spans 0 to 0.3. Their union runs from 0 to 0.6, with centre 0.3 and height
            // 0.6, and the factor 2 doubles these to 0.6 and 1.2.
            HeadFit fit = HeadCalibration.FromIdle(new[] { 0f, 0.4f, 0f }, new[] { 0.3f, 0.2f, 0.3f }, zero, new[] { 0f, 0.15f, 0f }, new[] { 0.3f, 0.15f, 0.3f }, zero, 2f);
            Assert.Equal(new[] { 0f, 0.6f, 0f }, fit.Center);
            Assert.Equal(1.2f, fit.Height, 5);
            // Against a fit height of 1.2, a reference height of 1.2 at a scale of 0.5 gives
            // exactly 0.5, while a scale of 4 is refused.
            Assert.Equal(0.5f, fit.UniformScale(1.2f, 0.5f), 5);
            Assert.Throws<InvalidDataException>(() => fit.UniformScale(1.2f, 4f));
            // One idle mesh has zero height, and this is refused.
            Assert.Throws<InvalidDataException>(() => HeadCalibration.FromIdle(zero, new[] { 0.3f, 0f, 0.3f }, zero, zero, new[] { 0.3f, 0.1f, 0.3f }, zero, 1f));
            // A union only 0.02 tall is refused.
            Assert.Throws<InvalidDataException>(() => HeadCalibration.FromIdle(zero, new[] { 0.3f, 0.01f, 0.3f }, zero, zero, new[] { 0.3f, 0.01f, 0.3f }, zero, 1f));
        }

        [Fact]
        public void JawFollowsTheBiteGumsOrTheVariantShown()
        {
            // With the first flag set, the cases fit the angle difference over 60 degrees, wrapped
            // and clamped to 0..1. So 30 - 0 gives 0.5, 20 - 350 wraps to +30 and gives 0.5, 0 -
            // 20 clamps to 0, and 90 - 0 clamps to 1.
            Assert.Equal(0.5f, FacialMotion.JawOpening(true, 30f, 0f, false, false, true), 5);
            Assert.Equal(0.5f, FacialMotion.JawOpening(true, 20f, 350f, false, false, false), 5);
            Assert.Equal(0f, FacialMotion.JawOpening(true, 0f, 20f, false, false, false));
            Assert.Equal(1f, FacialMotion.JawOpening(true, 90f, 0f, false, false, false));
            // Without the first flag the angles are ignored, and the three flags choose 0, 0.72 or
            // 0.5.
            Assert.Equal(0f, FacialMotion.JawOpening(false, 0f, 0f, true, true, true));
            Assert.Equal(0.72f, FacialMotion.JawOpening(false, 0f, 0f, false, true, true));
            Assert.Equal(0.5f, FacialMotion.JawOpening(false, 0f, 0f, false, true, false));
        }

        [Fact]
        public void TongueComesOutWithTheBiteOrChaseOnly()
        {
            // With the first flag set, the jaw opening passes straight through.
            Assert.Equal(0.6f, FacialMotion.TongueOpening(true, 0.6f, false, true));
            // This case adds 0.2 to the 0.72 opening, and setting the last flag drops the result
            // to 0.
            Assert.Equal(0.92f, FacialMotion.TongueOpening(false, 0.72f, true, false), 5);
            Assert.Equal(0f, FacialMotion.TongueOpening(false, 0.72f, true, true));
            Assert.Equal(0f, FacialMotion.TongueOpening(false, 0.5f, false, false));
            // A NaN opening gives 0 rather than spreading.
            Assert.Equal(0f, FacialMotion.TongueOpening(true, float.NaN, false, false));
        }

        [Fact]
        public void BlinkClosesHoldsAndOpensWithinAFifthOfASecond()
        {
            // The blink is shut at 0.065 and 0.1 seconds and open again from 0.2. Negative and NaN
            // times count as open.
            Assert.Equal(new[] { 0f, 1f, 1f, 0f, 0f }, new[] { -0.01f, 0.065f, 0.1f, 0.2f, float.NaN }.Select(FacialMotion.Blink));
            Assert.InRange(FacialMotion.Blink(0.15f), 0.1f, 0.9f);
            // Follow(0.1, 10) gives 0.632, which is 1 - e^-1, and zero time gives no movement.
            Assert.Equal(0.632f, FacialMotion.Follow(0.1f, 10f), 3);
            Assert.Equal(0f, FacialMotion.Follow(0f, 10f));
        }

        [Fact]
        public void FlexWeightsSplitTheTipOffsetByAxisWithinTheRadius()
        {
            var w = new float[6];
            // The offset (0.03, -0.01) has length about 0.0316, and clamped to the 0.02 radius it
            // becomes the unit direction (0.949, -0.316). The positive x part goes to slot 0 and
            // the negative y part to slot 3, each scaled by the final factor of 1.
            TonguePhysicsMath.Weights(0.03f, -0.01f, 0f, 0.02f, 1f, w);
            Assert.Equal(new[] { 0.949f, 0f, 0f, 0.316f, 0f, 0f }, w.Select(v => (float)Math.Round(v, 3)));
            // Half the radius times a factor of 0.5 gives 0.25.
            TonguePhysicsMath.Weights(0.01f, 0f, 0f, 0.02f, 0.5f, w);
            Assert.Equal(0.25f, w[0], 5);
            TonguePhysicsMath.Weights(0.01f, 0f, 0f, 0.02f, 0f, w);
            Assert.All(w, v => Assert.Equal(0f, v));
            // The envelope is 0 at 0.5 and 0.5 at 0.75, which fits a linear ramp from 0.5 to 1.
            Assert.Equal(0.5f, TonguePhysicsMath.Envelope(0.75f), 5);
            Assert.Equal(0f, TonguePhysicsMath.Envelope(0.5f));
        }

        [Fact]
        public void TeleportsTurnsAndScaleJumpsResetTheTip()
        {
            // The baseline case stays put. Raising the first value to 0.6 or the second to 80, a
            // scale ratio of 1.2, or a zero scale each forces a reset.
            Assert.False(TonguePhysicsMath.ResetRequired(0.1f, 10f, 1f, 1f));
            Assert.True(TonguePhysicsMath.ResetRequired(0.6f, 10f, 1f, 1f));
            Assert.True(TonguePhysicsMath.ResetRequired(0.1f, 80f, 1f, 1f));
            Assert.True(TonguePhysicsMath.ResetRequired(0.1f, 10f, 1.2f, 1f));
            Assert.True(TonguePhysicsMath.ResetRequired(0.1f, 10f, 1f, 0f));
            // A scale change of 1.1 is still accepted, but 1.2 is not.
            Assert.True(TonguePhysicsMath.ScaleValid(1f, 1.1f, 1f));
            Assert.False(TonguePhysicsMath.ScaleValid(1f, 1.2f, 1f));
        }

        [Fact]
        public void FlutterWindFadesInWithHeadSpeedAndResetsOnBadSteps()
        {
            // The frequency rises by 0.3 per unit of speed, from 1.35 to 2.85 at a speed of 5.
            Assert.Equal(1.35f, TonguePhysicsMath.FlutterFrequency(0f), 5);
            Assert.Equal(2.85f, TonguePhysicsMath.FlutterFrequency(5f), 5);
            Assert.Equal(80f, Math.Abs(TonguePhysicsMath.WindAcceleration(1.5f, 0f, 3f, 10f, 1f)));
            var state = new TongueFlutterState();
            float first = Math.Abs(state.Step(0.05f, 1f, 0.02f, 0.1f));
            for (int i = 0; i < 30; i++) state.Step(0.05f, 1f, 0.02f, 0.1f);
            Assert.Equal(0.35f, state.ActiveTime, 5);
            Assert.True(state.FilteredSpeed > 2f && first < 1f);
            // A third argument of 0.2 instead of 0.02 returns 0 and clears the active time.
            Assert.Equal(0f, state.Step(0.05f, 1f, 0.2f, 0.1f));
            Assert.Equal(0f, state.ActiveTime);
        }

        [Fact]
        public void DisplayNamePolicyTakesOnlyHeadmanAndRestoresOnlyItsOwnName()
        {
            Assert.True(DisplayNamePolicy.Original("Headman"));
            // The match is case-sensitive.
            Assert.False(DisplayNamePolicy.Original("headman"));
            // A clone suffix is accepted with or without a space, but a numbered copy is not.
            Assert.True(DisplayNamePolicy.SamePrefab("Headman(Clone)", "Headman"));
            Assert.True(DisplayNamePolicy.SamePrefab("Headman (Clone)", "Headman"));
            Assert.False(DisplayNamePolicy.SamePrefab("Headman (1)", "Headman"));
            // The three cases expect ownership whenever the last flag is set and no other value is
            // present, and also when the last flag is clear and the name is Ralterel.
            Assert.True(DisplayNamePolicy.Owns("Ralterel", null, true));
            Assert.False(DisplayNamePolicy.Owns("Ralterel", "other", true));
            Assert.True(DisplayNamePolicy.Owns("Ralterel", "other", false));
            Assert.False(DisplayNamePolicy.Owns("Someone", null, false));
        }
    }
}

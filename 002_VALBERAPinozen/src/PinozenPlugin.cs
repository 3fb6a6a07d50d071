/*
 * Replaces the base-color texture of matching renderers on EnemyFloater components, lets
 * ModeledHead take over a head renderer first, hides accessory and eye overlays, and attaches
 * orbiting props built by OrbitAssets. Awake binds the configuration and makes the first load
 * attempts. Update then rechecks the switches every frame, retries failed loads every ten seconds
 * and runs Scan at most every two seconds. LateUpdate drives the damage-flash bridges and
 * reapplies hiding. The per-renderer bindings and the props dictionary are the shared state that
 * RestoreAll, DestroyProps, OnDisable and OnDestroy undo: they put original materials back and
 * destroy the copied materials and props.
 */
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace VALBERA.Pinozen
{
    [BepInPlugin("valbera.pinozen.visual", "Pinozen", "0.5.7")]
    [BepInProcess("REPO.exe")]
    public sealed class PinozenPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// TryLoadTexture looks this name up in the plugin's own folder. The not-found message
        /// repeats the name as literal text, so both must change together.
        /// </summary>
        private const string TextureFilename = "Pinozen_Mentalist_BaseColor.png";

        /// <summary>
        /// Scan hides renderers through this helper. Update restores them whenever General.Enabled
        /// or HideHalloweenAccessories is off, and LateUpdate re-enforces the hiding while both are
        /// on.
        /// </summary>
        private readonly HalloweenAccessories halloweenAccessories =
            new HalloweenAccessories();

        /// <summary>
        /// Works like the accessory helper, but it also requires a loaded replacement texture, both
        /// for hiding in Scan and for enforcing in LateUpdate.
        /// </summary>
        private readonly OriginalEyeOverlays originalEyeOverlays =
            new OriginalEyeOverlays();

        /// <summary>
        /// Owns every renderer it has applied its head to. RestoreAll on it must run before the
        /// skin bindings are restored, so both paths release a shared renderer together.
        /// </summary>
        private readonly ModeledHead modeledHead = new ModeledHead();
        private ConfigEntry<bool> enabledConfig;
        private ConfigEntry<string> includeNames;
        private ConfigEntry<string> excludeNames;
        private ConfigEntry<string> textureProperty;
        private ConfigEntry<bool> diagnosticLogging;
        private ConfigEntry<bool> hideHalloweenAccessories;
        private ConfigEntry<bool> hideOriginalEyes;
        private ConfigEntry<bool> useModeledHead;
        /// <summary>
        /// Null until the first Update, so that frame always takes the head-toggle branch.
        /// TryLoadHead sets it back to null after a successful load to force the same branch again.
        /// </summary>
        private bool? previousHeadEnabled;
        /// <summary>
        /// Unscaled time before which Update will not retry TryLoadHead; each attempt pushes it ten
        /// seconds ahead.
        /// </summary>
        private float nextHeadLoad;
        /// <summary>
        /// Last head-load error text, kept so the log only repeats a warning when the message
        /// changes.
        /// </summary>
        private string previousHeadError;
        /// <summary>
        /// Non-null only after a PNG decodes. Its presence gates skin application, eye-overlay
        /// hiding and further texture load attempts.
        /// </summary>
        private Texture2D replacementTexture;
        /// <summary>
        /// Resolved lazily by Scan from the loaded assemblies and then kept for the plugin's
        /// lifetime.
        /// </summary>
        private Type enemyType;
        /// <summary>
        /// Keyed by Renderer.GetInstanceID. Each binding lists the material slots whose copies this
        /// plugin created and must later restore and destroy.
        /// </summary>
        private readonly Dictionary<int, RendererBinding> bindings =
            new Dictionary<int, RendererBinding>();

        /// <summary>
        /// Enemy instance IDs already warned about having no matched material; cleared whenever the
        /// matching settings change.
        /// </summary>
        private readonly HashSet<int> warnedEnemies = new HashSet<int>();
        /// <summary>
        /// Dedupe keys for log messages. Prefixes such as "head:" and "describe:" keep the
        /// different kinds of message apart in one set.
        /// </summary>
        private readonly HashSet<string> warnedMaterials = new HashSet<string>();
        private DiagnosticReport diagnosis;
        private ConfigEntry<bool> useOriginalMeshNames;
        private bool? lastEnabled;
        private string folder;
        /// <summary>
        /// Joined matching settings from the last scan. It starts null, so the first scan always
        /// resets bindings and writes the MATCHING entry.
        /// </summary>
        private string previousSettings;
        private string previousLoadError;
        /// <summary>
        /// Unscaled time of the next allowed Scan. Setting it to zero makes the next Update scan at
        /// once.
        /// </summary>
        private float nextScan;
        private float nextLoadAttempt;
        /// <summary>
        /// Makes sure the missing-EnemyFloater warning is logged only once; the diagnostic report
        /// still records each failed lookup.
        /// </summary>
        private bool warnedType;
        /// <summary>
        /// Set only at the end of Awake. Update and LateUpdate dereference the config entries, so
        /// they must do nothing before then.
        /// </summary>
        private bool initialized;

        // Orbiting Blender props around the Mentalist torso.
        private ConfigEntry<bool> orbitEnabled;

        private ConfigEntry<float> orbitRadius;
        private ConfigEntry<float> orbitSize;
        private ConfigEntry<float> orbitSpeed;
        private ConfigEntry<float> orbitHeight;
        /// <summary>
        /// Stays null until a load succeeds. A later failed load leaves an earlier successful value
        /// in place, because the assignment is never reached.
        /// </summary>
        private OrbitAssets orbitAssets;
        /// <summary>
        /// Orbit visuals keyed by the enemy component's instance ID, at most one set per enemy.
        /// </summary>
        private readonly Dictionary<int, PinozenOrbitVisual> props =
            new Dictionary<int, PinozenOrbitVisual>();

        /// <summary>
        /// Enemy IDs already warned about orbit anchors or creation failures; cleared when any
        /// orbit setting changes.
        /// </summary>
        private readonly HashSet<int> warnedProps = new HashSet<int>();
        /// <summary>
        /// Joined orbit switches and multipliers. A change destroys all props so the next Scan
        /// rebuilds them with the new values.
        /// </summary>
        private string previousOrbitSettings;
        private string previousOrbitError;
        private float nextOrbitLoad;

        /// <summary>
        /// Seconds of unscaled time between scans. Example: a scan at t=10.3 sets nextScan to 12.3,
        /// and Updates before then return early.
        /// </summary>
        private const float ScanInterval = 2f;

        private void Awake()
        {
            // Every data file, including the texture, head, orbit and legacy files, is resolved
            // relative to the directory holding the plugin DLL.
            folder = Path.GetDirectoryName(Info.Location);
            diagnosis = new DiagnosticReport(
                Path.Combine(Paths.BepInExRootPath, "Pinozen-diagnosi.txt"),
                Paths.GameRootPath,
                folder);
            // The report is optional; when it can't be created, the plugin keeps running and logs
            // through BepInEx only.
            if (!diagnosis.Available)
                Logger.LogWarning("Could not create BepInEx/Pinozen-diagnosi.txt; standard BepInEx logging remains available.");
            string boot = "Pinozen 0.5.7 giant cranium and orbit accessories; native Mentalist names preserved; Unity=" +
                          Application.unityVersion + "; plugin=<plugin>/Pinozen.dll";
            diagnosis.Write("BOOT", boot, null);
            // Config.Bind returns the value already stored in the config file when one exists, so
            // these defaults apply only to entries that are absent.
            enabledConfig = Config.Bind("General", "Enabled", true,
                "Use Pinozen's custom outfit, modeled head and orbiting props. Original animation transforms, AI, sounds and colliders remain in place.");
            includeNames = Config.Bind("Matching", "IncludeNames", "enemy floater",
                "Semicolon-separated fragments matched against material, base-color texture, renderer or mesh names, only within verified EnemyFloater actor scopes. Matching ignores punctuation and case.");
            excludeNames = Config.Bind("Matching", "ExcludeNames",
                "liquid;particle;aura;effect;beam;trail;halo;vfx;glow",
                "Excluded name fragments take priority over IncludeNames. Keep the Mentalist's liquid/psychic effects excluded.");
            useOriginalMeshNames = Config.Bind("AdditionalMatching", "UseOriginalMeshNames", true,
                "Also match the known original Mentalist body, face, limb, hand and digit meshes inside verified EnemyFloater scopes. Effect exclusions still win.");
            textureProperty = Config.Bind("Matching", "TextureProperty", "",
                "Optional exact shader texture property. Leave empty for common base-color/albedo property detection. " +
                "Normal, metallic and other maps are preserved.");
            diagnosticLogging = Config.Bind("Diagnostics", "LogMaterialCandidates", true,
                "If no material matches a Mentalist, log candidate renderer, mesh, material, and texture names once for that enemy.");
            hideHalloweenAccessories = Config.Bind("Appearance", "HideHalloweenAccessories", true,
                "Hide the Mentalist Halloween alien mask and candy bucket, including their children, to expose Pinozen's face.");
            hideOriginalEyes = Config.Bind("Appearance", "HideOriginalEyes", true,
                "Hide the original Idle, Attack and Stun face overlays that duplicate the eyes. Pinozen's face on the head remains visible.");
            useModeledHead = Config.Bind("Appearance", "UseModeledHead", true,
                "Use the Blender-sculpted head and its dedicated face atlas. False restores the original head geometry with the old skin.");
            // The legacy data file is only detected and logged; nothing in this class reads it.
            if (File.Exists(Path.Combine(folder, "pinozen.mesh.json")))
                Logger.LogInfo("Old Pinozen 0.1 full-character model data is ignored. This version replaces the head render mesh and adds three orbiting props.");
            orbitEnabled = Config.Bind("Orbit", "Enabled", true,
                "Show the PSP, low-poly monkey and Tung Tung Sahur orbiting the torso. No hand attachment or gameplay collider is added.");
            orbitRadius = Config.Bind("Orbit", "RadiusMultiplier", 1f,
                "Multiply the orbit offsets exported from the user's Blender scene. Range 0.25 to 4; 1 preserves the scene.");
            orbitSize = Config.Bind("Orbit", "SizeMultiplier", 1f,
                "Multiply the actual accessory dimensions exported from Blender. Range 0.25 to 4; 1 preserves the scene.");
            orbitSpeed = Config.Bind("Orbit", "SpeedMultiplier", 1f,
                "Multiply the scene orbit speed. Range -4 to 4; zero pauses the orbit and its bob.");
            orbitHeight = Config.Bind("Orbit", "ExtraHeightMeters", 0f,
                "Additional height relative to the scene orbit center. Range -2 to 2 metres; zero preserves the scene.");
            // Set only after every entry is bound, since LogEnabled, Update and LateUpdate all
            // read these entries.
            initialized = true;
            LogEnabled();
            // Initial loads respect their own switches. Anything that fails or is skipped here is
            // retried by Update on the ten-second schedules.
            if (enabledConfig.Value)
            {
                TryLoadTexture();
                if (orbitEnabled.Value) TryLoadOrbit();
                if (useModeledHead.Value) TryLoadHead();
            }
            Logger.LogInfo("Pinozen 0.5.7 giant cranium and orbit accessories loaded. Spawn/catalog name remains Mentalist. Diagnostic report: BepInEx/Pinozen-diagnosi.txt.");
        }

        private void LogEnabled()
        {
            // lastEnabled starts null, so the first call always writes a STATE entry. After that,
            // only a change of General.Enabled is logged; a change of Orbit.Enabled alone is not.
            if (lastEnabled == enabledConfig.Value) return;
            lastEnabled = enabledConfig.Value;
            var state = enabledConfig.Value ? "enabled" : "disabled by General.Enabled=false";
            diagnosis.Write("STATE", state + "; Orbit.Enabled=" + orbitEnabled.Value, null);
            Logger.LogInfo("Pinozen " + state + ".");
        }

        private void Update()
        {
            if (!initialized)
                return;

            LogEnabled();

            // Props are torn down as soon as either switch turns off, before the work plan is
            // built for this frame.
            if (!enabledConfig.Value || !orbitEnabled.Value)
            {
                if (props.Count != 0)
                    DestroyProps();
            }

            // The head counts as requested only while both General.Enabled and UseModeledHead are
            // true.
            bool modeledHeadRequested = enabledConfig.Value && useModeledHead.Value;
            // Toggling the head, through either switch, or loading it on a retry restores both head
            // and skin bindings and forces an immediate rescan. This keeps the head path and the
            // texture-only path from owning the same renderer.
            if (previousHeadEnabled != modeledHeadRequested)
            {
                // The head is restored before the skin bindings, and both are cleared, so the next
                // Scan can reassign each renderer to exactly one path.
                modeledHead.RestoreAll();
                RestoreAll();
                previousHeadEnabled = modeledHeadRequested;
                nextScan = 0f;
            }
            // While the head is requested but not ready, a load is retried at most once every ten
            // seconds.
            if (modeledHeadRequested && !modeledHead.Ready && Time.unscaledTime >= nextHeadLoad)
                TryLoadHead();
            if (!enabledConfig.Value || !hideHalloweenAccessories.Value)
                halloweenAccessories.Restore();
            // Restored also while no texture is loaded, which matches the condition LateUpdate
            // uses before enforcing.
            if (!enabledConfig.Value || !hideOriginalEyes.Value || replacementTexture == null)
                originalEyeOverlays.Restore();

            // The plan's Scan, LoadTexture, LoadPsp, ApplySkin and AttachPsp flags decide which of
            // the later steps run this frame.
            RuntimeWorkPlan work = RuntimeWorkPlan.Create(
                enabledConfig.Value,
                replacementTexture != null,
                orbitEnabled.Value,
                orbitAssets != null);

            // Avoid touching the game while disabled.
            if (!work.Scan)
            {
                // When no scanning is planned, every skin copy and prop is undone and the method
                // returns before any loading or scene lookup.
                if (bindings.Count != 0)
                    RestoreAll();
                if (props.Count != 0)
                    DestroyProps();
                return;
            }

            // TryLoadTexture pushes nextLoadAttempt ten seconds ahead on each call, so a missing
            // or broken PNG is re-read at that pace.
            if (work.LoadTexture && Time.unscaledTime >= nextLoadAttempt)
                TryLoadTexture();
            if (work.LoadPsp && Time.unscaledTime >= nextOrbitLoad)
                TryLoadOrbit();

            // Everything below runs at most once per ScanInterval, unless something has reset
            // nextScan to zero.
            if (Time.unscaledTime < nextScan)
                return;
            nextScan = Time.unscaledTime + ScanInterval;

            // Any change to these four settings gives a different string. Example: appending
            // ";eye" to ExcludeNames drops all head and skin bindings and clears the warnings, so
            // this same Scan re-evaluates each material under the new rules.
            string settings = includeNames.Value + "\n" + excludeNames.Value + "\n" +
                              textureProperty.Value + "\n" + useOriginalMeshNames.Value;
            if (previousSettings != settings)
            {
                modeledHead.RestoreAll();
                RestoreAll();
                warnedEnemies.Clear();
                warnedMaterials.Clear();
                previousSettings = settings;
                diagnosis.Write("MATCHING", "originalMeshes=" + useOriginalMeshNames.Value +
                    "; include=" + includeNames.Value + "; exclude=" + excludeNames.Value +
                    "; requestedProperty=" + textureProperty.Value, null);
            }

            // Checked only on scan frames, so a multiplier change takes effect within one
            // ScanInterval, when Scan recreates the props.
            string orbitSettings =
                orbitEnabled.Value + "|" + orbitRadius.Value + "|" + orbitSize.Value + "|" +
                orbitSpeed.Value + "|" + orbitHeight.Value;
            if (previousOrbitSettings != orbitSettings)
            {
                DestroyProps();
                warnedProps.Clear();
                previousOrbitSettings = orbitSettings;
                diagnosis.Write("ORBIT_STATE", "enabled=" + orbitEnabled.Value + "; radius=" +
                    orbitRadius.Value + "; dataReady=" + (orbitAssets != null), null);
            }

            Scan();
        }

        private void LateUpdate()
        {
            // Flash bridges are updated every frame, but only for bindings whose renderer still
            // exists. Destroyed ones wait for RemoveDestroyedBindings in the next Scan.
            if (initialized && enabledConfig.Value)
            {
                modeledHead.UpdateDamageFlash();
                foreach (var binding in bindings.Values)
                {
                    if (binding.Renderer == null)
                        continue;
                    foreach (var slot in binding.Slots)
                        if (slot.DamageFlash != null)
                            slot.DamageFlash.Update();
                }
            }
            // Enforcement runs every frame under the same switches that Update checks before
            // restoring, so hiding and restoring never both apply in one frame.
            if (initialized && enabledConfig.Value && hideHalloweenAccessories.Value)
                halloweenAccessories.Enforce();
            if (initialized && enabledConfig.Value && hideOriginalEyes.Value &&
                replacementTexture != null)
                originalEyeOverlays.Enforce();
        }

        private void TryLoadTexture()
        {
            // The retry time is set before anything can throw, so a failed attempt always waits
            // ten seconds before the next one.
            nextLoadAttempt = Time.unscaledTime + 10f;
            Texture2D loaded = null;
            try
            {
                string path = Path.Combine(folder, TextureFilename);
                var info = new FileInfo(path);
                if (!info.Exists) throw new FileNotFoundException("Place Pinozen_Mentalist_BaseColor.png next to Pinozen.dll.");
                // The accepted size is 1 to 33,554,432 bytes (32 MiB). Empty or larger files fail
                // before any texture is created.
                if (info.Length == 0 || info.Length > 32L * 1024L * 1024L)
                    throw new InvalidDataException("Base-color PNG must be between 1 byte and 32 MiB.");
                // The 2x2 size is a placeholder that LoadImage replaces with the PNG's size. The
                // arguments ask for mipmaps and sRGB (non-linear) sampling.
                loaded = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
                // Passing true to LoadImage makes the texture non-readable once uploaded, which
                // frees its CPU-side copy.
                if (!ImageConversion.LoadImage(loaded, File.ReadAllBytes(path), true))
                    throw new InvalidDataException("The base-color PNG could not be decoded.");
                loaded.name = "Pinozen_Mentalist_BaseColor";
                loaded.wrapMode = TextureWrapMode.Repeat;
                loaded.filterMode = FilterMode.Bilinear;
                loaded.anisoLevel = 1;
                // Ownership moves to the field. Clearing the local afterwards keeps the finally
                // block from destroying the texture that was just stored.
                replacementTexture = loaded;
                loaded = null;
                previousLoadError = null;
                // Forces the next Update to scan so matched materials pick up the texture
                // immediately.
                nextScan = 0f;
                Logger.LogInfo("Loaded " + TextureFilename + " (" + replacementTexture.width + " x " + replacementTexture.height + ").");
                diagnosis.Write("TEXTURE_LOADED", TextureFilename + "; " + replacementTexture.width + "x" + replacementTexture.height, null);
            }
            catch (Exception exception)
            {
                // Every failure is written to the report, but the log only repeats an error when
                // its text differs from the previous one.
                string message = exception.GetType().Name + ": " + exception.Message;
                if (previousLoadError != message)
                    Logger.LogError("Texture not loaded; original Mentalists remain untouched. " + message);
                diagnosis.Write("TEXTURE_FAILED", message + "; Orbit accessories remain independent.", message);
                previousLoadError = message;
            }
            finally
            {
                // Runs only when an exception came after the texture was created, so a half-built
                // texture is never left behind.
                if (loaded != null) Destroy(loaded);
            }
        }

        private void Scan()
        {
            if (enemyType == null)
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // GetType with throwOnError false returns null for assemblies that don't
                    // define the type. The first match that derives from Component is used.
                    var candidate = assembly.GetType("EnemyFloater", false);
                    if (candidate != null && typeof(Component).IsAssignableFrom(candidate))
                    {
                        enemyType = candidate;
                        break;
                    }
                }
                if (enemyType == null)
                {
                    if (!warnedType)
                        Logger.LogWarning("EnemyFloater is not loaded yet; waiting. No other enemy type is modified.");
                    diagnosis.Write("ENEMY_TYPE", "EnemyFloater not found; waiting.", "missing");
                    warnedType = true;
                    return;
                }
                diagnosis.Write("ENEMY_TYPE", "EnemyFloater found; assembly=" + enemyType.Assembly.GetName().Name, "found");
            }

            // Bindings for renderers the game has destroyed are dropped first, and their copied
            // materials destroyed, before new renderers are examined.
            RemoveDestroyedBindings();
            // FindObjectsOfType returns active objects only, so enemies that are inactive right
            // now are skipped until a later scan.
            UnityEngine.Object[] enemies = FindObjectsOfType(enemyType);
            diagnosis.Write("ENEMY_COUNT", "active EnemyFloater count=" + enemies.Length, enemies.Length.ToString());
            // Rebuilt here because Update may have just loaded the texture or orbit data this
            // frame, after computing its own plan.
            RuntimeWorkPlan work = RuntimeWorkPlan.Create(
                enabledConfig.Value,
                replacementTexture != null,
                orbitEnabled.Value,
                orbitAssets != null);
            foreach (UnityEngine.Object candidate in enemies)
            {
                var behaviour = candidate as Component;
                // FindObjectsOfType(enemyType) should already return only this type. The cast and
                // type check just skip anything unexpected.
                if (behaviour == null || !enemyType.IsInstanceOfType(behaviour)) continue;
                int enemyId = behaviour.GetInstanceID();
                Renderer[] renderers;
                try
                {
                    // The report key includes the enemy ID, so identical scope messages for
                    // different enemies are recorded separately.
                    System.Action<string> scopeLog = delegate(string message)
                    {
                        diagnosis.Write("SCOPE", message, enemyId + ":" + message);
                    };
                    renderers = EnemyScopeDiscovery.Collect(behaviour, scopeLog);
                    diagnosis.Write("RENDERERS", EnemyScopeDiscovery.Path(behaviour.transform) + "; count=" + renderers.Length, enemyId + ":" + renderers.Length);
                    // Hiding happens inside the same try as collection, so a failure in either
                    // skips this enemy for the rest of the scan.
                    if (hideHalloweenAccessories.Value)
                        halloweenAccessories.Hide(renderers, delegate(string message) { diagnosis.Write("HALLOWEEN_HIDDEN", message, enemyId + ":" + message); });
                }
                catch (Exception exception)
                {
                    diagnosis.Write("SCOPE_FAILED", "enemy=" + enemyId + "; " + exception.GetType().Name + ": " + exception.Message, enemyId + ":" + exception.Message);
                    continue;
                }
                // Counts renderers the head took plus the slots ApplyRenderer reports. Slots owned
                // from earlier scans are included, so an enemy skinned before still counts as
                // changed.
                int changed = 0;
                foreach (Renderer renderer in renderers)
                {
                    if (renderer == null)
                        continue;
                    try
                    {
                        // The modeled head gets the first chance at each renderer. When Apply
                        // returns true, the texture path is skipped for that renderer.
                        if (work.ApplySkin && useModeledHead.Value && modeledHead.Ready)
                        {
                            try
                            {
                                if (modeledHead.Apply(renderer, delegate(string message)
                                {
                                    diagnosis.Write("HEAD_APPLIED", message, null);
                                    if (message.StartsWith("Damage flash ", StringComparison.Ordinal)) Logger.LogInfo(message);
                                }))
                                {
                                    ++changed;
                                    continue;
                                }
                            }
                            catch (Exception exception)
                            {
                                string reason = exception.GetType().Name + ": " + exception.Message;
                                diagnosis.Write("HEAD_FAILED", reason, renderer.GetInstanceID() + ":" + reason);
                                if (warnedMaterials.Add("head:" + reason))
                                    Logger.LogWarning("Modeled head skipped; original skin remains available. " + reason);
                            }
                        }
                        // Without a skin to apply, renderers are only described, which still fills
                        // the MATERIAL entries in the report.
                        if (work.ApplySkin)
                            changed += ApplyRenderer(renderer, null);
                        else
                            DescribeRenderer(renderer);
                    }
                    catch (Exception exception)
                    {
                        // One renderer's failure is logged with its transform path and does not
                        // stop the others or the orbit step.
                        string reason = EnemyScopeDiscovery.Path(renderer.transform) + "; " + exception.GetType().Name + ": " + exception.Message;
                        diagnosis.Write("SKIN_FAILED", reason, reason);
                        if (warnedMaterials.Add(reason))
                            Logger.LogWarning("Skin renderer failed; other renderers and orbit accessories will still be processed. " + diagnosis.Sanitize(reason));
                    }
                }
                if (work.ApplySkin && hideOriginalEyes.Value)
                    originalEyeOverlays.Hide(renderers, delegate(string message) { diagnosis.Write("EYES_HIDDEN", message, enemyId + ":" + message); });

                if (work.AttachPsp)
                    try { TryAttachOrbit(behaviour, renderers); }
                    catch (Exception exception) { diagnosis.Write("ORBIT_FAILED", exception.GetType().Name + ": " + exception.Message, enemyId + ":" + exception.Message); }

                // warnedEnemies.Add returns false for an enemy already warned about, so this
                // warning appears once per enemy until the matching settings change.
                if (work.ApplySkin && changed == 0 && warnedEnemies.Add(enemyId))
                {
                    diagnosis.Write("SKIN_FAILED", "No eligible base-color material for enemy=" + enemyId + "; inspect MATERIAL entries.", null);
                    Logger.LogWarning("No Mentalist base-color material matched. See BepInEx/Pinozen-diagnosi.txt; Orbit processing remains independent.");
                }
            }
        }

        private void DescribeRenderer(Renderer renderer)
        {
            // Null material slots are skipped. Every other slot produces one MATERIAL report entry
            // without changing the renderer.
            Material[] materials = renderer.sharedMaterials;
            for (int slot = 0; slot < materials.Length; ++slot)
            {
                Material material = materials[slot];
                if (material == null)
                    continue;
                DescribeMaterial(renderer, material, slot, TextureCandidates(material));
            }
        }

        /// <summary>
        /// The report entry is keyed by renderer, slot and material IDs. The optional log line is
        /// deduped on the full description text.
        /// </summary>
        private void DescribeMaterial(Renderer renderer, Material material, int slot, List<AlbedoCandidate> properties)
        {
            var textures = new List<string>();
            foreach (var property in properties)
                textures.Add(property.Property + ":" + (property.HasTexture ? property.TextureName : "<null>") +
                             (property.MainTexture ? "[MainTexture]" : ""));
            string description = "path=" + EnemyScopeDiscovery.Path(renderer.transform) + "; mesh=" + MeshName(renderer) + "; slot=" + slot +
                                 "; material=" + material.name + "; shader=" + (material.shader == null ? "<null>" : material.shader.name) +
                                 "; propertyBlock=" + renderer.HasPropertyBlock() + "; textures=[" + string.Join(", ", textures.ToArray()) + "]";
            diagnosis.Write("MATERIAL", description, renderer.GetInstanceID() + ":" + slot + ":" + material.GetInstanceID());
            if (diagnosticLogging.Value && warnedMaterials.Add("describe:" + description))
                Logger.LogInfo("Candidate: " + description);
        }

        /// <summary>
        /// First collects the shader properties flagged MainTexture. Then it builds one candidate
        /// for each texture property of the material, using an empty name and HasTexture false
        /// where no texture is assigned.
        /// </summary>
        private static List<AlbedoCandidate> TextureCandidates(Material material)
        {
            var candidates = new List<AlbedoCandidate>();
            var mainTextureProperties = new HashSet<string>();
            Shader shader = material.shader;
            if (shader != null)
                for (int property = 0; property < shader.GetPropertyCount(); ++property)
                    if ((shader.GetPropertyFlags(property) & ShaderPropertyFlags.MainTexture) != 0)
                        mainTextureProperties.Add(shader.GetPropertyName(property));
            foreach (string name in material.GetTexturePropertyNames())
            {
                Texture texture = material.GetTexture(name);
                candidates.Add(new AlbedoCandidate(name, texture == null ? "" : texture.name, texture != null, mainTextureProperties.Contains(name)));
            }
            return candidates;
        }

        /// <summary>
        /// Returns how many slots this renderer's binding owns after the pass, counting slots kept
        /// from earlier scans plus new copies. The candidates list is filled only when a caller
        /// passes one.
        /// </summary>
        private int ApplyRenderer(Renderer renderer, List<string> candidates)
        {
            int id = renderer.GetInstanceID();
            RendererBinding binding;
            bindings.TryGetValue(id, out binding);
            Material[] materials = renderer.sharedMaterials;
            if (binding != null)
            {
                // If the game replaced a material array, forget stale ownership and let the new material be evaluated.
                for (int index = binding.Slots.Count - 1; index >= 0; --index)
                {
                    SlotBinding owned = binding.Slots[index];
                    if (owned.Slot >= materials.Length || materials[owned.Slot] != owned.Replacement)
                    {
                        if (owned.Replacement != null)
                            Destroy(owned.Replacement);
                        binding.Slots.RemoveAt(index);
                    }
                }
            }

            string meshName = MeshName(renderer);
            // Starts from the surviving owned slots, so a renderer already skinned in an earlier
            // scan still reports a non-zero count.
            int ownedCount = binding == null ? 0 : binding.Slots.Count;
            for (int slot = 0; slot < materials.Length; ++slot)
            {
                Material material = materials[slot];
                // The plugin's own copies are skipped, so a replacement is never copied again on
                // later scans.
                if (material == null || IsOwned(binding, material)) continue;
                var properties = TextureCandidates(material);
                DescribeMaterial(renderer, material, slot, properties);
                // A null result means no usable base-color property. That case is logged below,
                // but only when the material also matched the name rules.
                string propertyName = AlbedoSelector.Select(properties, textureProperty.Value);
                Texture originalTexture = propertyName == null ? null : material.GetTexture(propertyName);
                string originalTextureName = originalTexture == null ? "" : originalTexture.name;
                string matchedText = "renderer=" + renderer.name + ", mesh=" + meshName +
                    ", material=" + material.name + ", colorProperty=" + (propertyName ?? "<none>") +
                    ", colorTexture=" + originalTextureName;
                if (candidates != null)
                    candidates.Add(matchedText);

                // Tokens cover material, base-color texture, renderer and mesh names, plus the
                // name of every texture on the material.
                var tokens = new List<string> { material.name, originalTextureName, renderer.name, meshName };
                foreach (var property in properties) tokens.Add(property.TextureName);
                // Exclusion wins over inclusion. Besides the configurable list, a fixed list of
                // effect fragments is always checked, so emptying ExcludeNames does not re-admit
                // effect materials.
                bool excluded = SkinMatcher.AnyTokenMatches(excludeNames.Value, tokens.ToArray()) ||
                                SkinMatcher.AnyTokenMatches("liquid;particle;aura;effect;beam;trail;halo;vfx;glow", tokens.ToArray());
                // A material is included either by an IncludeNames fragment or, when
                // UseOriginalMeshNames is on, by a renderer or mesh name that OriginalMeshes
                // knows.
                bool included = SkinMatcher.AnyTokenMatches(includeNames.Value, tokens.ToArray()) ||
                                (useOriginalMeshNames.Value &&
                                 (OriginalMeshes.IsKnown(renderer.name) || OriginalMeshes.IsKnown(meshName)));
                if (excluded || !included)
                    continue;

                if (propertyName == null)
                {
                    if (warnedMaterials.Add(matchedText))
                        Logger.LogWarning("Matched a material but no safe base-color texture property was found; leaving it untouched. " + matchedText);
                    diagnosis.Write("SKIN_FAILED", "No safe texture property; " + matchedText, matchedText);
                    continue;
                }

                // Never modify the original shared material; work on a copy.
                Material replacement = new Material(material);
                try
                {
                    replacement.name = material.name + " [Pinozen texture]";
                    replacement.SetTexture(propertyName, replacementTexture);
                    if (originalTexture != null)
                    {
                        // Other recognized base-color properties that point at the same original
                        // texture are switched too. Properties holding different textures, such as
                        // normal maps, keep them.
                        foreach (string candidateProperty in material.GetTexturePropertyNames())
                            if (candidateProperty != propertyName &&
                                AlbedoSelector.Recognized(new AlbedoCandidate(candidateProperty, originalTextureName, true, false)) &&
                                material.GetTexture(candidateProperty) == originalTexture)
                                replacement.SetTexture(candidateProperty, replacementTexture);
                    }
                    // sharedMaterials returns a copy of the array, so the edited array must be
                    // assigned back for the change to reach the renderer.
                    materials[slot] = replacement;
                    renderer.sharedMaterials = materials;
                    if (binding == null)
                    {
                        binding = new RendererBinding { Renderer = renderer };
                        bindings.Add(id, binding);
                    }
                    // The DamageFlashBridge pairs the original with its replacement; LateUpdate
                    // calls its Update every frame while the renderer exists.
                    binding.Slots.Add(new SlotBinding { Slot = slot, Original = material, Replacement = replacement, DamageFlash = new DamageFlashBridge(material, replacement, null) });
                    ownedCount++;
                    Logger.LogInfo("Applied Pinozen texture: " + matchedText);
                    diagnosis.Write("SKIN_APPLIED", EnemyScopeDiscovery.Path(renderer.transform) + "; " + matchedText, null);
                    // Clearing the local transfers ownership to the binding. The finally block
                    // then destroys the copy only when a step above threw.
                    replacement = null;
                }
                finally
                {
                    if (replacement != null)
                        Destroy(replacement);
                }
            }
            return ownedCount;
        }

        /// <summary>
        /// Compares by reference against the copies this binding recorded; returns false for a
        /// renderer that has no binding yet.
        /// </summary>
        private static bool IsOwned(RendererBinding binding, Material material)
        {
            if (binding == null)
                return false;
            foreach (SlotBinding slot in binding.Slots)
                if (slot.Replacement == material)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns an empty string when the renderer has no mesh, so the name matching and the
        /// report never see null.
        /// </summary>
        private static string MeshName(Renderer renderer)
        {
            var skinned = renderer as SkinnedMeshRenderer;
            if (skinned != null)
                return skinned.sharedMesh == null ? "" : skinned.sharedMesh.name;
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            return filter == null || filter.sharedMesh == null ? "" : filter.sharedMesh.name;
        }

        /// <summary>
        /// Unity's overloaded null check is true for destroyed renderers. Their copied materials
        /// are destroyed and their keys collected, then removed after enumeration, since the
        /// dictionary can't change while it is being enumerated.
        /// </summary>
        private void RemoveDestroyedBindings()
        {
            List<int> destroyed = null;
            foreach (var entry in bindings)
            {
                if (entry.Value.Renderer != null)
                    continue;
                foreach (SlotBinding slot in entry.Value.Slots)
                    if (slot.Replacement != null)
                        Destroy(slot.Replacement);
                (destroyed ?? (destroyed = new List<int>())).Add(entry.Key);
            }
            if (destroyed != null)
                foreach (int key in destroyed)
                    bindings.Remove(key);
        }

        /// <summary>
        /// Only slots still holding this plugin's copy are reverted. A slot the game has since
        /// replaced is left alone, yet every recorded copy is destroyed and all bindings are
        /// cleared.
        /// </summary>
        private void RestoreAll()
        {
            foreach (var binding in bindings.Values)
            {
                if (binding.Renderer != null)
                {
                    Material[] materials = binding.Renderer.sharedMaterials;
                    bool restored = false;
                    foreach (SlotBinding slot in binding.Slots)
                    {
                        if (slot.Slot < materials.Length && materials[slot.Slot] == slot.Replacement)
                        {
                            materials[slot.Slot] = slot.Original;
                            restored = true;
                        }
                    }
                    // The array is assigned back only when something changed, since
                    // sharedMaterials hands out a copy.
                    if (restored)
                        binding.Renderer.sharedMaterials = materials;
                }
                foreach (SlotBinding slot in binding.Slots)
                    if (slot.Replacement != null)
                        Destroy(slot.Replacement);
            }
            bindings.Clear();
        }

        private void TryLoadHead()
        {
            // The retry time is set first, so a failure here waits ten seconds before Update tries
            // again.
            nextHeadLoad = Time.unscaledTime + 10f;
            try
            {
                modeledHead.Load(folder);
                previousHeadError = null;
                // A head that loads on a retry is handed over like a toggle, so the skin path
                // lets go of the head renderer before the modeled head takes it.
                previousHeadEnabled = null;
                diagnosis.Write("HEAD_DATA_LOADED", "Blender mesh and 2048px head atlas validated.", null);
                Logger.LogInfo("Loaded Blender-modeled Pinozen head and face atlas.");
            }
            catch (Exception exception)
            {
                string message = exception.GetType().Name + ": " + exception.Message;
                // Failures are always written to the report, but logged only when the message
                // differs from the last one.
                if (previousHeadError != message) Logger.LogWarning("Modeled head unavailable; original skin remains active. " + message);
                diagnosis.Write("HEAD_DATA_FAILED", message, message);
                previousHeadError = message;
            }
        }

        // --- Orbit ---------------------------------------------------------

        private void TryLoadOrbit()
        {
            // Like the other loaders, this waits ten seconds between attempts whether or not the
            // attempt succeeds.
            nextOrbitLoad = Time.unscaledTime + 10f;
            try
            {
                orbitAssets = OrbitAssets.Load(folder);
                previousOrbitError = null;
                // Forces a scan on the next Update so enemies get props without waiting out the
                // interval.
                nextScan = 0f;
                Logger.LogInfo("Loaded three orbit accessories: PSP, monkey and Tung Tung Sahur. No hand attachment, collision or gameplay component is added.");
                diagnosis.Write("ORBIT_DATA_LOADED", "three schema1 models, user Blender layout and original head calibration validated", null);
            }
            catch (Exception exception)
            {
                string message = exception.GetType().Name + ": " + exception.Message;
                if (previousOrbitError != message)
                    Logger.LogWarning("Orbit accessories unavailable; the custom Mentalist appearance remains active. " + message);
                diagnosis.Write("ORBIT_DATA_FAILED", message, message);
                previousOrbitError = message;
            }
        }

        /// <summary>
        /// Creates props for an enemy only when it has no valid set yet. An invalid set is removed
        /// and rebuilt.
        /// </summary>
        private void TryAttachOrbit(Component enemy, Renderer[] renderers)
        {
            int id = enemy.GetInstanceID();
            PinozenOrbitVisual existing;
            if (props.TryGetValue(id, out existing))
            {
                if (existing != null && existing.IsValid) return;
                if (existing != null) existing.Remove();
                props.Remove(id);
            }

            // Entries whose visual Unity reports as destroyed are purged here, since nothing else
            // removes them.
            var deadKeys = new List<int>();
            foreach (var entry in props)
                if (entry.Value == null) deadKeys.Add(entry.Key);
            foreach (var key in deadKeys) props.Remove(key);

            Renderer torso = null;
            Renderer head = null;
            int torsoMatches = 0;
            int headMatches = 0;
            foreach (var renderer in renderers)
            {
                if (renderer == null) continue;
                // Renderers under a PinozenPspMarker are skipped, so the props' own renderers are
                // never taken as torso or head anchors.
                if (renderer.GetComponentInParent<PinozenPspMarker>() != null) continue;
                if (ImportedNames.IsBody(renderer.name) || ImportedNames.IsBody(MeshName(renderer)))
                {
                    torso = renderer;
                    torsoMatches++;
                }
                // The head anchor must be a MeshRenderer named exactly "mesh head". A skinned
                // renderer with that name does not count.
                if (renderer.name == "mesh head" && renderer is MeshRenderer)
                {
                    head = renderer;
                    headMatches++;
                }
            }
            // Exactly one torso and one head are required. Example: two body matches give "2/1",
            // nothing is attached and the next scan tries again; the warning is logged once per
            // enemy.
            if (torsoMatches != 1 || headMatches != 1)
            {
                diagnosis.Write("ORBIT_ANCHOR_MISSING", "enemy=" + id + "; verified torso/head matches=" + torsoMatches + "/" + headMatches, id + ":" + torsoMatches + ":" + headMatches);
                if (warnedProps.Add(id)) Logger.LogWarning("Orbit accessories await one verified torso and head renderer.");
                return;
            }

            try
            {
                // Head bounds come from ModeledHead, which OnDestroy disposes only after
                // DestroyProps has removed every prop.
                props[id] = orbitAssets.Create(enemy, torso, head, modeledHead.OriginalBounds(head),
                    orbitRadius.Value, orbitSize.Value, orbitSpeed.Value, orbitHeight.Value);
                diagnosis.Write("ORBIT_ATTACHED", "enemy=" + id + "; count=3; torso=" + EnemyScopeDiscovery.Path(torso.transform) + "; radius=" + orbitRadius.Value + "; headCalibration=original", null);
                Logger.LogInfo("Three orbiting accessories attached to Mentalist torso; original hands remain free.");
            }
            catch (Exception exception)
            {
                string message = exception.GetType().Name + ": " + exception.Message;
                if (warnedProps.Add(id)) Logger.LogWarning("Could not create orbit accessories; appearance remains active. " + message);
                diagnosis.Write("ORBIT_FAILED", message, id + ":" + message);
            }
        }

        private static bool Finite(Vector3 v)
        {
            return PspValidation.Finite(v.x) && PspValidation.Finite(v.y) && PspValidation.Finite(v.z);
        }

        /// <summary>
        /// Unity-null entries are skipped. The dictionary is emptied either way, so the next scan
        /// can attach fresh props.
        /// </summary>
        private void DestroyProps()
        {
            foreach (var prop in props.Values)
                if (prop != null) prop.Remove();
            props.Clear();
        }

        /// <summary>
        /// Undoes every visible change in the order of props, head, overlays and then skin
        /// bindings. Resetting nextScan makes a re-enabled plugin rescan at once.
        /// </summary>
        private void OnDisable()
        {
            if (diagnosis != null) diagnosis.Write("STATE", "plugin component disabled; restoring originals and removing orbit accessories.", null);
            DestroyProps();
            modeledHead.RestoreAll();
            halloweenAccessories.Restore();
            originalEyeOverlays.Restore();
            RestoreAll();
            nextScan = 0f;
        }

        /// <summary>
        /// Also releases loaded assets. The replacement texture is destroyed only after RestoreAll
        /// has put the original materials back and destroyed the copies that referenced it.
        /// </summary>
        private void OnDestroy()
        {
            if (diagnosis != null) diagnosis.Write("STATE", "plugin destroyed; releasing assets.", null);
            DestroyProps();
            modeledHead.Dispose();
            halloweenAccessories.Restore();
            originalEyeOverlays.Restore();
            if (orbitAssets != null)
                orbitAssets.Dispose();
            orbitAssets = null;
            RestoreAll();
            if (replacementTexture != null)
                Destroy(replacementTexture);
            replacementTexture = null;
        }

        /// <summary>
        /// One replaced material slot: its index, the material to put back, this plugin's copy and
        /// the bridge driven in LateUpdate.
        /// </summary>
        private sealed class SlotBinding
        {
            internal int Slot;
            internal Material Original;
            internal Material Replacement;
            internal DamageFlashBridge DamageFlash;
        }

        /// <summary>
        /// Holds the renderer reference so RestoreAll and RemoveDestroyedBindings can detect a
        /// destroyed renderer through Unity's null check.
        /// </summary>
        private sealed class RendererBinding
        {
            internal Renderer Renderer;
            internal readonly List<SlotBinding> Slots = new List<SlotBinding>();
        }
    }
}

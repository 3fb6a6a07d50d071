/*
 * Supports swapping enemy skins at runtime. It matches imported and native mesh names after
 * stripping clone and index suffixes, picks which material texture property holds the base colour,
 * and turns readiness flags into a work plan. It also finds the renderers that belong to one
 * floater's enemy, without crossing into other actors or marked accessories. Collect's renderers
 * feed HalloweenAccessories.Hide, which deactivates the matching costume roots until Restore.
 * DamageFlashBridge is polled through Update to copy a native material's damage overlay onto an
 * owned material. DiagnosticReport writes a size-capped, path-masked log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;

namespace VALBERA.Pinozen
{
    /// <summary>
    /// Normalizes imported mesh names, stripping clone, instance and index suffixes.
    /// </summary>
    internal static class ImportedNames
    {
        /// <summary>
        /// Each match removes one trailing suffix: "(Clone)", "(Instance)" or parenthesised digits
        /// with optional leading whitespace, or a dot, space, underscore or hyphen followed by
        /// digits. Trailing whitespace after it is removed too, so stacked suffixes need repeated
        /// passes.
        /// </summary>
        private static readonly Regex Suffix=new Regex(@"(?:\s*\((?:Clone|Instance|\d+)\)|[. _-]\d+)\s*$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);

        /// <summary>
        /// Null becomes empty. Each pass strips one suffix until nothing changes, for at most eight
        /// passes, and the result then goes through SkinMatcher.Normalize. For example, "Body.001
        /// (Clone)" becomes "Body.001", then "Body", and the third pass changes nothing and stops.
        /// </summary>
        internal static string Normalize(string name)
        {
            string value=(name ?? "").Trim();
            // Bounded fixed-point instead of one pattern followed by cleanup.
            for(int i=0;i<8;i++)
            {
                string next=Suffix.Replace(value,"").TrimEnd();
                if(next==value)break;
                value=next;
            }
            return SkinMatcher.Normalize(value);
        }

        /// <summary>
        /// Compares the fully normalised name with fixed literals for the chosen side. Only an
        /// exact match counts, so a longer name such as one with an extra word is not a hand.
        /// </summary>
        internal static bool IsHand(string name,bool left)
        {
            string n=Normalize(name);
            return left
                ? (n=="meshhandl" || n=="handl" || n=="lefthand" || n=="handleft")
                : (n=="meshhandr" || n=="handr" || n=="righthand" || n=="handright");
        }

        internal static bool IsBody(string name)
        {
            // Only a name whose normalised form is exactly "meshbody" counts, so numbered copies
            // match after their suffixes are stripped.
            return Normalize(name)=="meshbody";
        }
    }

    /// <summary>
    /// Holds the native mesh names in normalised form. The set is built once, when the type is
    /// first used, and compared ordinally.
    /// </summary>
    internal static class OriginalMeshes
    {
        private static readonly HashSet<string> Known=Build();

        private static HashSet<string> Build()
        {
            HashSet<string> result=new HashSet<string>(StringComparer.Ordinal);
            // Five fixed names. Per side, the loops below add hand and foot, two each of arm, leg
            // and thumb, four toes, and three phalanges for each of four fingers: 24 names per
            // side, 53 strings in all. Duplicates after normalisation collapse in the set.
            foreach(string exact in new[]{"mesh head","mesh body","Face Idle","Face Attack","Face Stun"})result.Add(SkinMatcher.Normalize(exact));
            foreach(string side in new[]{"L","R"})
            {
                foreach(string part in new[]{"hand","foot"})result.Add(SkinMatcher.Normalize("mesh "+part+"_"+side));
                foreach(string family in new[]{"arm","leg","thumb"})
                    for(int i=1;i<=2;i++)result.Add(SkinMatcher.Normalize("mesh "+family+"_"+side+"_0"+i));
                for(int toe=1;toe<=4;toe++)
                {
                    result.Add(SkinMatcher.Normalize("mesh toe_"+side+"_0"+toe));
                    // The toe counter is reused as the finger index, giving names like "mesh
                    // finger_R_04_03".
                    for(int phalanx=1;phalanx<=3;phalanx++)result.Add(SkinMatcher.Normalize("mesh finger_"+side+"_0"+toe+"_0"+phalanx));
                }
            }
            return result;
        }

        /// <summary>
        /// Unlike ImportedNames.Normalize, this tests membership before each stripping pass, so an
        /// index that belongs to a native name still matches. "mesh arm_L_01" is found on the first
        /// pass, before "_01" could be stripped. "mesh arm_L_01 (Clone)" is found on the second
        /// pass. After eight passes, or once nothing more strips, the answer is false.
        /// </summary>
        internal static bool IsKnown(string name)
        {
            string candidate=(name ?? "").Trim();
            for(int i=0;i<8;i++)
            {
                if(Known.Contains(SkinMatcher.Normalize(candidate)))return true;
                // Uses the same suffix pattern as ImportedNames, written inline.
                string reduced=Regex.Replace(candidate,@"(?:\s*\((?:Clone|Instance|\d+)\)|[. _-]\d+)\s*$","",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant).TrimEnd();
                if(reduced==candidate)break;
                candidate=reduced;
            }
            return false;
        }
    }


    /// <summary>A texture property candidate found on a material.</summary>
    internal sealed class AlbedoCandidate
    {
        /// <summary>
        /// The material property name, such as "_BaseMap". Select returns it and compares it
        /// exactly.
        /// </summary>
        internal string Property;
        /// <summary>
        /// Name of the texture assigned to the property. It is checked against the protected terms
        /// and used as floater evidence.
        /// </summary>
        internal string TextureName;
        /// <summary>
        /// HasTexture marks a property that currently has a texture and ranks it above empty ones
        /// in Select. MainTexture marks the candidate used by the main-texture fallback tier.
        /// </summary>
        internal bool HasTexture,MainTexture;
        internal AlbedoCandidate(string property,string textureName,bool hasTexture,bool mainTexture=false)
        {
            Property=property;TextureName=textureName;HasTexture=hasTexture;MainTexture=mainTexture;
        }
    }

    /// <summary>Selects the native albedo while refusing masks, normals, and unrelated maps.</summary>
    internal static class AlbedoSelector
    {
        /// <summary>
        /// Array order is a priority: in Select an earlier entry wins over a later one, whatever
        /// order the candidates arrive in.
        /// </summary>
        private static readonly string[] Common={"_MainTex","_BaseMap","_BaseColorMap","_BaseColorTexture","_Albedo","_AlbedoMap","_AlbedoTexture"};

        /// <summary>
        /// A substring test on the normalised name. Any term anywhere in it rejects the name, and
        /// Semantic checks this first, so a protected term beats "albedo" or "basecolor" in the
        /// same name.
        /// </summary>
        internal static bool Protected(string name)
        {
            string n=SkinMatcher.Normalize(name);
            foreach(string term in new[]{"normal","bump","metallic","metalness","specular","roughness","smoothness","gloss","mask","occlusion","emission","emissive","height","displacement","detail","lightmap"})
                if(n.Contains(term))return true;
            return false;
        }

        /// <summary>
        /// True only for unprotected names containing basecolor, albedo or diffuse.
        /// </summary>
        internal static bool Semantic(string name)
        {
            if(Protected(name))return false;
            string n=SkinMatcher.Normalize(name);
            return n.Contains("basecolor") || n.Contains("albedo") || n.Contains("diffuse");
        }

        /// <summary>
        /// Refuses a null item or an empty property. It checks the texture name as well as the
        /// property, so a base-colour slot holding, say, a normal-map texture is refused.
        /// </summary>
        internal static bool Safe(AlbedoCandidate item)
        {
            return item!=null && !string.IsNullOrEmpty(item.Property) && !Protected(item.Property) && !Protected(item.TextureName);
        }

        /// <summary>
        /// Accepts a safe item if its property is one of the Common names, or its property name is
        /// semantic, or its texture name both mentions floater and is semantic.
        /// </summary>
        internal static bool Recognized(AlbedoCandidate item)
        {
            if(!Safe(item))return false;
            foreach(string common in Common) if(item.Property==common)return true;
            return Semantic(item.Property) || (SkinMatcher.Normalize(item.TextureName).Contains("floater") && Semantic(item.TextureName));
        }

        /// <summary>
        /// A non-blank request is exact: the candidate whose property equals the trimmed request is
        /// returned if safe, and otherwise null with no fallback. Without a request, six tiers run
        /// in order and the first hit wins. An empty list yields null.
        /// </summary>
        internal static string Select(IList<AlbedoCandidate> items,string requested)
        {
            if(!string.IsNullOrWhiteSpace(requested))
            {
                foreach(AlbedoCandidate item in items) if(item.Property==requested.Trim() && Safe(item)) return item.Property;
                return null;
            }

            // Floater provenance removes ambiguity between two safe base-color setters.
            foreach(AlbedoCandidate item in items)
                if(item.HasTexture && Safe(item) && SkinMatcher.Normalize(item.TextureName).Contains("floater") && Semantic(item.TextureName)) return item.Property;
            // Tier two: Common names that have a texture, with Common order outermost. For
            // candidates [_BaseMap with texture, _MainTex with texture], "_MainTex" is returned
            // because it is listed first.
            foreach(string common in Common)
                foreach(AlbedoCandidate item in items) if(item.Property==common && item.HasTexture && Safe(item)) return item.Property;
            // Tier three is any recognised candidate with a texture; tier four is the main-texture
            // alias with a texture.
            foreach(AlbedoCandidate item in items) if(item.HasTexture && Recognized(item)) return item.Property;
            // A bare main-texture alias cannot provide semantic texture evidence.
            foreach(AlbedoCandidate item in items) if(item.MainTexture && item.HasTexture && Safe(item)) return item.Property;
            // Tiers five and six repeat the Common and recognised checks without needing a
            // texture, so an empty but plausible slot is still chosen over nothing.
            foreach(string common in Common)
                foreach(AlbedoCandidate item in items) if(item.Property==common && Safe(item)) return item.Property;
            foreach(AlbedoCandidate item in items) if(Recognized(item)) return item.Property;
            return null;
        }
    }

    /// <summary>
    /// Flags for what a runtime pass should do, derived only from the four inputs.
    /// </summary>
    internal struct RuntimeWorkPlan
    {
        internal bool Scan,LoadTexture,LoadPsp,ApplySkin,AttachPsp;

        /// <summary>
        /// When disabled, every flag is false. When enabled, exactly one of LoadTexture and
        /// ApplySkin is set, and with PSP enabled exactly one of LoadPsp and AttachPsp. For
        /// example, Create(true,false,true,true) sets Scan, LoadTexture and AttachPsp.
        /// </summary>
        internal static RuntimeWorkPlan Create(bool enabled,bool textureReady,bool pspEnabled,bool pspReady)
        {
            return new RuntimeWorkPlan
            {
                Scan=enabled,
                LoadTexture=enabled && !textureReady,
                LoadPsp=enabled && pspEnabled && !pspReady,
                ApplySkin=enabled && textureReady,
                AttachPsp=enabled && pspEnabled && pspReady,
            };
        }
    }

    /// <summary>Scope traversal refuses foreign and accessory boundaries.</summary>
    internal static class ScopedTraversal
    {
        /// <summary>
        /// Checks the node itself and every ancestor. A foreign or accessory node on the chain
        /// blocks. A node seen twice also counts as blocked, which ends a cyclic parent function
        /// instead of looping. A null node yields false.
        /// </summary>
        internal static bool HasBlockedAncestor<T>(T node,Func<T,T> parent,Func<T,bool> foreignActor,Func<T,bool> accessory) where T:class
        {
            HashSet<T> seen=new HashSet<T>();
            for(T cursor=node; cursor!=null; cursor=parent(cursor))
                if(!seen.Add(cursor) || foreignActor(cursor) || accessory(cursor)) return true;
            return false;
        }

        /// <summary>
        /// Depth-first walk over an explicit stack. The visited set stops duplicates and cycles. A
        /// foreign or accessory node is dropped before its children are pushed, so its whole
        /// subtree is excluded. Up to limit nodes are accepted, and accepting one more throws, so
        /// callers get either a complete scope or an exception.
        /// </summary>
        internal static List<T> Collect<T>(IEnumerable<T> roots,Func<T,IEnumerable<T>> children,Func<T,bool> foreignActor,Func<T,bool> accessory,int limit=4096) where T:class
        {
            List<T> result=new List<T>();
            HashSet<T> visited=new HashSet<T>();
            Stack<T> pending=new Stack<T>();
            // Roots are pushed in order, so the last root is expanded first. Result order follows
            // the stack, not root order.
            foreach(T root in roots) if(root!=null) pending.Push(root);
            while(pending.Count>0)
            {
                T node=pending.Pop();
                if(node==null || !visited.Add(node) || foreignActor(node) || accessory(node)) continue;
                if(result.Count>=limit)throw new InvalidOperationException("Verified enemy scope exceeded the node safety limit.");
                result.Add(node);
                foreach(T child in children(node)) if(child!=null) pending.Push(child);
            }
            return result;
        }
    }

    /// <summary>
    /// Links the cloned floater head to the owning enemy's native full-mesh flash.
    /// </summary>
    internal sealed class DamageFlashBridge
    {
        /// <summary>
        /// Shader property IDs are resolved once and shared by all bridges.
        /// </summary>
        private static readonly int OverlayColor=Shader.PropertyToID("_ColorOverlay");
        private static readonly int OverlayAmount=Shader.PropertyToID("_ColorOverlayAmount");
        private static readonly int BaseColor=Shader.PropertyToID("_Color");
        private static readonly int EmissionColor=Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// The bridge reads the source material and writes only the target, which it does not own
        /// as a native asset.
        /// </summary>
        private readonly Material source,target;
        private readonly bool nativeOverlay,supported;
        private readonly Color baseColor,baseEmission;
        private readonly Action<string> log;
        /// <summary>
        /// Each flag latches once, so each log message appears at most once per bridge.
        /// </summary>
        private bool observedFlash,observedReset;
        private Color previousColor;
        /// <summary>
        /// Starts outside the clamped range [0,1], so the first Update always writes.
        /// </summary>
        private float previousAmount=-1f;

        /// <summary>
        /// Any early return leaves supported false, which makes Update a no-op. That covers a
        /// missing or identical material, or a source without both overlay properties.
        /// </summary>
        internal DamageFlashBridge(Material nativeSource,Material ownedTarget,Action<string> logger)
        {
            source=nativeSource; target=ownedTarget; log=logger;
            if(source==null || target==null || source==target || !source.HasProperty(OverlayColor) || !source.HasProperty(OverlayAmount))return;
            // When the target has the same overlay properties, the values are copied directly.
            // Otherwise the flash is modelled with _Color and _EmissionColor, if both exist.
            nativeOverlay=target.HasProperty(OverlayColor) && target.HasProperty(OverlayAmount);
            supported=nativeOverlay || (target.HasProperty(BaseColor) && target.HasProperty(EmissionColor));
            if(!supported)return;
            if(!nativeOverlay)
            {
                // The baseline is captured once, here. Emission counts as black if the keyword was
                // off, and the keyword is then enabled so the modelled emission can show.
                baseColor=target.GetColor(BaseColor);
                baseEmission=target.IsKeywordEnabled("_EMISSION")?target.GetColor(EmissionColor):Color.black;
                target.EnableKeyword("_EMISSION");
            }
            if(log!=null) log("Damage flash linked to the original enemy material; per-instance visual bridge active.");
            // Syncs the target immediately rather than waiting for the first poll.
            Update();
        }

        /// <summary>
        /// Meant to be polled. A NaN or infinite amount clamps to 0, and a non-finite colour
        /// channel forces amount 0 with black, which resets the target to its baseline.
        /// </summary>
        internal void Update()
        {
            if(!supported || source==null || target==null)return;
            float amount=DamageFlashMath.ClampAmount(source.GetFloat(OverlayAmount));
            Color color=source.GetColor(OverlayColor);
            if(!DamageFlashMath.Finite(color.r) || !DamageFlashMath.Finite(color.g) || !DamageFlashMath.Finite(color.b))
            {
                amount=0f; color=Color.black;
            }
            // Forward changes immediately, including when native intensity falls
            // to zero.
            if(amount==previousAmount && color==previousColor)return;
            // Skipped when neither amount nor colour changed since the last write.
            if(nativeOverlay)
            {
                target.SetColor(OverlayColor,color);
                target.SetFloat(OverlayAmount,amount);
            }
            else
            {
                // Darkens the base by (1 - amount) and blends emission from the baseline toward
                // the overlay colour, keeping the baseline alphas. At amount 0.5, base
                // (0.8,0.6,0.4) and red overlay (1,0,0) over black emission give base
                // (0.4,0.3,0.2) and emission (0.5,0,0). Amount 0 restores the baseline exactly.
                Color modeledColor=baseColor*(1f-amount);
                modeledColor.a=baseColor.a;
                Color emission=baseEmission*(1f-amount)+color*amount;
                emission.a=baseEmission.a;
                target.SetColor(BaseColor,modeledColor);
                target.SetColor(EmissionColor,emission);
            }
            // A flash is logged when the amount first goes above 0.01. The reset is logged only
            // after that, once the amount is at most 0.001.
            if(amount>0.01f && !observedFlash)
            {
                observedFlash=true;
                if(log!=null)log("Damage flash observed on the modeled head; native intensity="+amount+".");
            }
            if(observedFlash && amount<=0.001f && !observedReset)
            {
                observedReset=true;
                if(log!=null)log("Damage flash returned to the original head appearance.");
            }
            previousAmount=amount;
            previousColor=color;
        }
    }

    internal static class DamageFlashMath
    {
        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Clamps to [0,1] and maps non-finite values to 0, so 1.7 gives 1, -0.2 gives 0 and NaN
        /// gives 0.
        /// </summary>
        internal static float ClampAmount(float value) { return Finite(value)?Math.Max(0f,Math.Min(1f,value)):0f; }
    }
    internal sealed class DiagnosticReport
    {
        /// <summary>
        /// One mebibyte cap on the bytes this instance appends.
        /// </summary>
        private const int Limit=1048576;
        private readonly string path,gamePath,pluginPath;
        private int bytes;
        private bool available;
        private readonly HashSet<string> written=new HashSet<string>();

        /// <summary>
        /// Creates or truncates the file as UTF-8 without a byte-order mark. If that fails, the
        /// report stays unavailable and Write does nothing.
        /// </summary>
        internal DiagnosticReport(string output,string game,string plugin)
        {
            path=output; gamePath=game; pluginPath=plugin;
            try
            {
                File.WriteAllText(path,"",new UTF8Encoding(false));
                available=true;
            }
            catch { available=false; }
        }

        internal bool Available { get{return available;} }

        internal string Sanitize(string value)
        {
            string result=value??"";
            // The plugin path is replaced before the game path. If the plugin folder lies inside
            // the game folder, replacing the game path first would break the plugin path's match.
            if(!string.IsNullOrEmpty(pluginPath)) result=result.Replace(pluginPath,"<plugin>");
            if(!string.IsNullOrEmpty(gamePath)) result=result.Replace(gamePath,"<game>");
            // Keep each record on one physical line.
            return result.Replace('\r',' ').Replace('\n',' ');
        }

        /// <summary>
        /// With a onceKey, a stage and key pair is written at most once. The key is recorded before
        /// the write and is not retried if the write fails.
        /// </summary>
        internal void Write(string stage,string message,string onceKey=null)
        {
            if(!available || (onceKey!=null && !written.Add(stage+":"+onceKey)))return;
            string line="["+stage+"] "+Sanitize(message)+Environment.NewLine;
            byte[] encoded=Encoding.UTF8.GetBytes(line);
            // A line that would pass the cap less a 128-byte margin is replaced by a single limit
            // notice, and writing then stops. The margin leaves room for that notice.
            if(bytes+encoded.Length>Limit-128)
            {
                line="[LIMIT] Diagnostic report reached 1 MiB; further output suppressed."+Environment.NewLine;
                available=false;
            }
            try
            {
                // An I/O failure disables further writes. The byte count only grows after a
                // successful append.
                File.AppendAllText(path,line,new UTF8Encoding(false));
                bytes+=Encoding.UTF8.GetByteCount(line);
            }
            catch { available=false; }
        }
    }

    /// <summary>Bounded enemy-root scope recovery.</summary>
    internal static class EnemyScopeDiscovery
    {
        /// <summary>
        /// Field names read by reflection from components on the floater's animator object; each
        /// readable one can add a scope root.
        /// </summary>
        private static readonly string[] SpringFields={"springHeadSource","springArmLSource","springArmRSource","springLegLSource","springLegRSource"};

        /// <summary>
        /// Walks the base types with DeclaredOnly, so private fields declared on base classes are
        /// found as well. The most derived declaration wins.
        /// </summary>
        internal static FieldInfo Field(Type type,string name)
        {
            for(Type current=type;current!=null;current=current.BaseType)
            {
                FieldInfo field=current.GetField(name,BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.DeclaredOnly);
                if(field!=null)return field;
            }
            return null;
        }

        /// <summary>
        /// Matches by simple type name anywhere in the inheritance chain, ignoring namespace.
        /// "EnemyFloater" does not match "Enemy", because the names must be equal.
        /// </summary>
        private static bool HasTypeName(Type type,string expected)
        {
            for(Type current=type;current!=null;current=current.BaseType) if(current.Name==expected)return true;
            return false;
        }

        /// <summary>
        /// Returns the first component on this transform whose type or a base type is named Enemy.
        /// </summary>
        private static Component EnemyComponent(Transform transform)
        {
            if(transform == null)return null;
            foreach(Component component in transform.GetComponents<Component>())
            {
                if(component != null && HasTypeName(component.GetType(),"Enemy"))
                    return component;
            }
            return null;
        }

        /// <summary>
        /// Checks the transform itself first, then each parent, and stops at the closest owner.
        /// </summary>
        private static Component NearestEnemy(Transform transform)
        {
            for(Transform current=transform;current!=null;current=current.parent)
            {
                Component owner=EnemyComponent(current);
                if(owner != null)return owner;
            }
            return null;
        }

        /// <summary>
        /// Accepts a Component or a GameObject and returns its transform. For any other non-null
        /// value it logs a diagnostic and returns null.
        /// </summary>
        private static Transform Reference(object value,string label,Action<string> diagnostic)
        {
            Component component=value as Component;
            if(component!=null)return component.transform;
            GameObject gameObject=value as GameObject;
            if(gameObject!=null)return gameObject.transform;
            if(value!=null)
                diagnostic(label+" has unsupported type "+value.GetType().Name+"; skipped.");
            return null;
        }

        /// <summary>
        /// A missing field or a read that throws is logged and returns null instead of failing the
        /// scan.
        /// </summary>
        private static object Read(object source,string fieldName,Action<string> diagnostic)
        {
            if(source==null)return null;
            FieldInfo field=Field(source.GetType(),fieldName);
            if(field==null)
            {
                diagnostic(source.GetType().Name+"."+fieldName+" field absent.");
                return null;
            }
            try { return field.GetValue(source); }
            catch(Exception exception)
            {
                diagnostic(fieldName+" unreadable: "+exception.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// A node is foreign if it carries a floater other than this one or an Enemy other than the
        /// owner. With a null owner, every Enemy component counts as foreign.
        /// </summary>
        private static bool Foreign(Transform node,Component floater,Component owner)
        {
            foreach(Component component in node.GetComponents<Component>())
            {
                if(component==null)continue;
                if(HasTypeName(component.GetType(),"EnemyFloater") && component!=floater)return true;
                if(HasTypeName(component.GetType(),"Enemy") && component!=owner)return true;
            }
            return false;
        }

        /// <summary>
        /// Throws unless given a floater. The owner is the nearest Enemy at or above the floater.
        /// </summary>
        internal static Renderer[] Collect(Component floater,Action<string> diagnostic)
        {
            if(floater==null || !HasTypeName(floater.GetType(),"EnemyFloater"))throw new ArgumentException("Only a verified EnemyFloater component can define an accessory/skin scope.");
            List<Transform> roots=new List<Transform>();
            HashSet<int> rootIds=new HashSet<int>();
            Component owner=NearestEnemy(floater.transform);
            // A root is refused if its nearest Enemy is another actor, or if it or any ancestor is
            // foreign or carries a PinozenPspMarker. Duplicate roots return true but are added
            // once, by instance ID.
            Func<Transform,string,bool> addRoot=delegate(Transform node,string reason)
            {
                if(node==null)return false;
                Component nearestOwner=NearestEnemy(node);
                if(nearestOwner!=null && nearestOwner!=owner)
                {
                    diagnostic("Rejected foreign actor reference "+reason+": "+Path(node));
                    return false;
                }
                if(ScopedTraversal.HasBlockedAncestor(node,delegate(Transform current){return current.parent;},
                    delegate(Transform current){return Foreign(current,floater,owner);},
                    delegate(Transform current){return current.GetComponent<PinozenPspMarker>()!=null;}))
                {
                    diagnostic("Rejected actor/accessory ancestor boundary "+reason+": "+Path(node));
                    return false;
                }
                if(rootIds.Add(node.GetInstanceID())) { roots.Add(node); diagnostic("scope "+reason+"="+Path(node)); }
                return true;
            };

            // Added while owner may still be null, so any Enemy above the floater blocks it.
            addRoot(floater.transform,"EnemyFloater.transform");
            object enemyValue=Read(floater,"enemy",diagnostic);
            Transform enemy=Reference(enemyValue,"EnemyFloater.enemy",diagnostic);
            // Without an Enemy ancestor, adopt the declared enemy as owner
            // unless it carries another floater.
            if(owner==null && enemy!=null)
            {
                Component enemyComponent=EnemyComponent(enemy);
                if(enemyComponent!=null)
                {
                    bool nestedFloater=false;
                    foreach(Component component in enemy.GetComponents<Component>())
                        if(component!=null && HasTypeName(component.GetType(),"EnemyFloater") && component!=floater)
                            nestedFloater=true;
                    if(!nestedFloater)owner=enemyComponent;
                }
            }
            addRoot(enemy,"EnemyFloater.enemy");
            if(owner!=null)addRoot(owner.transform,"nearest Enemy component");
            object animatorValue=Read(floater,"animator",diagnostic);
            bool animatorAdded=addRoot(Reference(animatorValue,"EnemyFloater.animator",diagnostic),"animator");
            if(animatorAdded && (animatorValue is Component || animatorValue is GameObject))
            {
                Transform animator=Reference(animatorValue,"animator",diagnostic);
                // Reads a spring field only when the component's type chain declares it, so
                // components without these fields produce no absent-field diagnostics.
                if(animator!=null)foreach(Component component in animator.GetComponents<Component>())
                {
                    if(component==null)continue;
                    foreach(string fieldName in SpringFields)
                        if(Field(component.GetType(),fieldName)!=null) addRoot(Reference(Read(component,fieldName,diagnostic),fieldName,diagnostic),"animator."+fieldName);
                }
            }

            // Throws InvalidOperationException past 4096 accepted nodes.
            List<Transform> nodes=ScopedTraversal.Collect(roots,Children,
                delegate(Transform node) { return Foreign(node,floater,owner); },
                delegate(Transform node) { return node.GetComponent<PinozenPspMarker>()!=null; },4096);
            List<Renderer> result=new List<Renderer>();
            HashSet<int> rendererIds=new HashSet<int>();
            // Only MeshRenderer and SkinnedMeshRenderer are kept, each once by instance ID, in
            // traversal order.
            foreach(Transform node in nodes) foreach(Renderer renderer in node.GetComponents<Renderer>()) if(renderer!=null && (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) if(rendererIds.Add(renderer.GetInstanceID()))result.Add(renderer);
            return result.ToArray();
        }

        /// <summary>
        /// Keeps at most the 32 nearest names, listed root first. Deeper hierarchies lose their
        /// topmost ancestors.
        /// </summary>
        internal static string Path(Transform transform)
        {
            List<string> parts=new List<string>();
            for(Transform item=transform;item!=null && parts.Count<32;item=item.parent)parts.Add(item.name);
            parts.Reverse();return string.Join("/",parts.ToArray());
        }

        /// <summary>
        /// Lazily yields direct children only; ScopedTraversal does the recursion.
        /// </summary>
        private static IEnumerable<Transform> Children(Transform node)
        {
            for(int i=0;i<node.childCount;i++)yield return node.GetChild(i);
        }
    }

    /// <summary>Hide only the authored floater halo/costume, not arbitrary ancestors.</summary>
    internal sealed class HalloweenAccessories
    {
        /// <summary>
        /// Remembers activeSelf from before the first hide so Restore can bring it back.
        /// </summary>
        private sealed class HiddenRoot
        {
            internal GameObject Object;
            internal bool WasActive;
        }

        /// <summary>
        /// Keyed by GameObject instance ID, so each root is recorded once and later Hide calls
        /// cannot overwrite WasActive with false.
        /// </summary>
        private readonly Dictionary<int,HiddenRoot> roots=new Dictionary<int,HiddenRoot>();

        internal void Hide(Renderer[] verifiedFloaterRenderers,Action<string> diagnostic)
        {
            foreach(Renderer renderer in verifiedFloaterRenderers)
            {
                if(renderer==null)continue;
                // Only the nearest ancestor (or the renderer's own object) whose name matches one
                // of the two exactly is hidden. The walk then stops, so unrelated ancestors are
                // left alone.
                for(Transform node=renderer.transform;node!=null;node=node.parent)
                {
                    if(node.name!="Halloween Mask" && node.name!="Halloween Bucket")continue;
                    int id=node.gameObject.GetInstanceID();
                    if(roots.ContainsKey(id))break;
                    roots.Add(id,new HiddenRoot{Object=node.gameObject,WasActive=node.gameObject.activeSelf});
                    node.gameObject.SetActive(false);
                    // Logs the state after deactivation, which normally reads false.
                    diagnostic(EnemyScopeDiscovery.Path(node)+"; activeSelf="+node.gameObject.activeSelf);
                    break;
                }
            }
            Enforce();
        }

        /// <summary>
        /// Re-deactivates any recorded root that was switched back on, and drops entries whose
        /// objects were destroyed. Removal happens after the loop because removing from a
        /// dictionary inside foreach throws.
        /// </summary>
        internal void Enforce()
        {
            List<int> destroyed=null;
            foreach(KeyValuePair<int,HiddenRoot> item in roots)
            {
                if(item.Value.Object == null)
                {
                    if(destroyed==null)destroyed=new List<int>();
                    destroyed.Add(item.Key);
                }
                else if(item.Value.Object.activeSelf)item.Value.Object.SetActive(false);
            }
            if(destroyed!=null)foreach(int key in destroyed)roots.Remove(key);
        }

        /// <summary>
        /// Restores each surviving object to its saved state, then clears the map so a later
        /// Enforce changes nothing.
        /// </summary>
        internal void Restore()
        {
            foreach(HiddenRoot root in roots.Values) if(root.Object!=null)root.Object.SetActive(root.WasActive);
            roots.Clear();
        }
    }


    /// <summary>
    /// Head model document with its schema version, reference bounds and mesh.
    /// </summary>
    [Serializable] public sealed class HeadModelData
    {
        /// <summary>
        /// Plain public fields with no validation. When deserialized, a member absent from the
        /// input keeps its default: 0 for schema and null for the references.
        /// </summary>
        public int schema;
        public PspBounds referenceBounds;
        public PspMeshData mesh;
    }
}

// The start: the game loads a level, BepInEx adds both plug-ins, a Headman and a Mentalist spawn,
// and the game runs for eight seconds; then it prints what a player would see, and quits.
using System;
using System.Linq;
using HeadmanPortrait;
using UnityEngine;
using VALBERA.Pinozen;
using Object = UnityEngine.Object;

namespace Example
{
    public static class Program
    {
        public static int Main()
        {
            using (var game = Game.Start(AppContext.BaseDirectory))
            {
                Headman prefab = game.Prefab(() => Headman.Build(), h => h.Root);
                Headman headman = Headman.From(prefab);
                Mentalist mentalist = Mentalist.Build(new Vector3(3f, 0f, 0f));
                // early stays null until the first frame with t at or past 3, which stores Props()
                // once; after that early is set, so later frames skip the call.
                string early = null;
                game.Run(8f, t =>
                {
                    headman.Play(t);
                    mentalist.Play(t);
                    if (early == null && t >= 3f) early = Props();
                });

                Console.WriteLine("--- The scene at " + game.Elapsed.ToString("F1") + " s ---");
                // The spawned Headman's name is printed beside its prefab's, so the two can be
                // compared.
                Console.WriteLine("Headman display name: " + headman.Parent.enemyName + " (prefab: " + prefab.Parent.enemyName + ")");
                var portrait = Object.FindObjectsOfType<HeadmanPortraitMarker>().FirstOrDefault();
                // The true argument also takes inactive children, and renderers below a
                // HeadmanPortraitMarker are left out, so only the Headman's own renderers are
                // counted.
                var natives = headman.Root.transform.GetComponentsInChildren<Renderer>(true).Where(r => r.GetComponentInParent<HeadmanPortraitMarker>() == null).ToArray();
                // When no marker exists, the null check short-circuits to False before
                // GetComponent runs.
                Console.WriteLine("Headman portrait shows: " + (portrait != null && portrait.gameObject.activeInHierarchy && portrait.GetComponent<SkinnedMeshRenderer>().enabled) +
                    "; native renderers forced off: " + natives.Count(r => r.forceRenderingOff) + " of " + natives.Length);
                Console.WriteLine("Mentalist head mesh: " + mentalist.Head.GetComponent<MeshFilter>().sharedMesh.name);
                Console.WriteLine("Mentalist body texture: " + mentalist.Body.sharedMaterial.GetTexture("_MainTex").name);
                Console.WriteLine("Mentalist Halloween Mask active: " + mentalist.Mask.activeSelf);
                Console.WriteLine("Mentalist face overlays forceRenderingOff: " + string.Join(", ", mentalist.Faces.Select(f => f.name + "=" + f.forceRenderingOff)));
                Console.WriteLine("Orbit props at 3.0 s: " + early);
                Console.WriteLine("Orbit props at " + game.Elapsed.ToString("F1") + " s: " + Props());
            }
            return 0;
        }

        static string Props()
        {
            // "Pinozen orbit " is 14 characters, so Substring(14) keeps only the rest. A marker
            // named "Pinozen orbit X" at (1, 2, 3) prints as "X (1.00, 2.00, 3.00)", and the trio
            // marker is skipped.
            var props = Object.FindObjectsOfType<PinozenPspMarker>().Select(m => m.transform).Where(t => t.name.StartsWith("Pinozen orbit ") && t.name != "Pinozen orbit trio");
            return string.Join("; ", props.Select(p => p.name.Substring(14) + " " + p.position));
        }
    }
}

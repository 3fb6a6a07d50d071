/*
 * Hides the floater's three face renderers and can later give each back its earlier
 * forceRenderingOff state. Hide accepts a renderer only when its name and its mesh name form one
 * of three expected pairs. It saves the flag once per instance ID, forces rendering off and logs
 * the path. Enforce, run at the end of Hide and callable again, re-applies the flag and forgets
 * destroyed renderers. Restore writes the saved flags back and empties the record.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace VALBERA.Pinozen
{
internal sealed class OriginalEyeOverlays
{
    private sealed class HiddenRenderer
    {
        internal Renderer Renderer;
        /// <summary>
        /// The flag as it was before the first Hide touched this renderer; Restore writes it back.
        /// </summary>
        internal bool WasForcedOff;
    }
    // Floaters carry a face material on three separate renderers. The game animator
    // selects those renderers independently. Forcing all three hides whichever mesh
    // animation selects next, producing a sightless classic floater.
    private readonly Dictionary<int, HiddenRenderer> hidden = new Dictionary<int, HiddenRenderer>();

    internal void Hide(Renderer[] verifiedFloaterRenderers, Action<string> diagnostic)
    {
        foreach (Renderer candidate in verifiedFloaterRenderers)
        {
            if (candidate == null)
                continue;
            string expectedMesh;
            switch (candidate.name)
            {
                case "Face Idle": expectedMesh = "Floater Face Idle"; break;
                case "Face Attack": expectedMesh = "Floater Face Attack"; break;
                case "Face Stun": expectedMesh = "Floater Face Stun"; break;
                default: continue;
            }
            Mesh mesh = PspAssets.RendererMesh(candidate);
            // A matching name with a different mesh is left alone, so only the expected face
            // meshes are hidden.
            if (mesh == null || mesh.name != expectedMesh)
                continue;
            int identity = candidate.GetInstanceID();
            // Keyed by instance ID and checked first, so a repeated Hide keeps the saved state
            // instead of overwriting it with the forced true.
            if (!hidden.ContainsKey(identity))
            {
                hidden.Add(identity, new HiddenRenderer
                {
                    Renderer = candidate,
                    WasForcedOff = candidate.forceRenderingOff
                });
                candidate.forceRenderingOff = true;
                diagnostic(EnemyScopeDiscovery.Path(candidate.transform) + "; mesh="
                    + mesh.name + "; forceRenderingOff=" + candidate.forceRenderingOff);
            }
        }
        Enforce();
    }

    internal void Enforce()
    {
        List<int> missing = null;
        foreach (KeyValuePair<int, HiddenRenderer> item in hidden)
        {
            // Destroyed renderers compare equal to null and are removed after the loop, because
            // removing entries while enumerating the dictionary would throw.
            if (item.Value.Renderer == null)
            {
                if (missing == null)
                    missing = new List<int>();
                missing.Add(item.Key);
            }
            else
            {
                item.Value.Renderer.forceRenderingOff = true;
            }
        }
        if (missing != null)
            foreach (int identity in missing)
                hidden.Remove(identity);
    }

    internal void Restore()
    {
        foreach (HiddenRenderer item in hidden.Values)
            if (item.Renderer != null)
                item.Renderer.forceRenderingOff = item.WasForcedOff;
        hidden.Clear();
    }
}

}

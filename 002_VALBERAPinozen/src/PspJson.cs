/*
 * Defines serializable classes that mirror the model JSON and a reader for them. The reader uses
 * Newtonsoft.Json with type-name handling off, $-metadata properties ignored, nesting capped at
 * depth 32 and invariant culture.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
namespace VALBERA.Pinozen
{
 [Serializable] public sealed class PspBounds{public float[] min;public float[] max;}
 /// <summary>
 /// Roughness defaults to 1 when absent, which gives zero smoothness.
 /// </summary>
 [Serializable] public sealed class PspMaterialData{public string name;public float[] color;public float roughness=1f;public float metallic;public float[] emission;public float emissionStrength;}
 [Serializable] public sealed class PspMeshData{public string name;public int material;public float[] vertices;public float[] normals;public float[] uv;public int[] triangles;}
 [Serializable] public sealed class PspModelData{public int schema;public PspMaterialData[] materials;public PspMeshData[] meshes;public PspBounds bounds;}
 internal static class PspJson{internal static T Read<T>(string json){return JsonConvert.DeserializeObject<T>(json,new JsonSerializerSettings{TypeNameHandling=TypeNameHandling.None,MetadataPropertyHandling=MetadataPropertyHandling.Ignore,MaxDepth=32,Culture=System.Globalization.CultureInfo.InvariantCulture});}}
}

/*
 * Turns a JSON model file on disk into Unity meshes and materials, and later builds scene objects
 * that render them. Load reads the file with a size cap and parses it. It hands the parsed data to
 * OrbitGeometry.ValidateModel, picks the first usable shader, and builds one material per material
 * entry and one mesh per mesh entry. Create can then be called any number of times to build a
 * hierarchy that shares those assets. The PspAssets instance owns every mesh, material and texture
 * it creates, and Dispose destroys them all.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace VALBERA.Pinozen
{
 internal sealed class PspAssets:IDisposable{
  private readonly List<Mesh> meshes=new List<Mesh>();private readonly List<Material> materials=new List<Material>();private PspModelData data;internal string ShaderName;
  /// <summary>
  /// If any step throws, the catch disposes whatever was already created and then rethrows, so a
  /// failed load leaves no stray assets behind.
  /// </summary>
  internal static PspAssets Load(string directory,string filename){PspAssets a=new PspAssets();try{
   a.data=PspJson.Read<PspModelData>(Read(directory,filename,32*1024*1024));OrbitGeometry.ValidateModel(a.data);
   // Candidates are tried in order, and the first shader that is both found and supported wins.
   Shader shader=null;foreach(string name in new[]{"Standard","Universal Render Pipeline/Lit","Unlit/Color","Unlit/Texture","Sprites/Default"}){Shader found=Shader.Find(name);if(found!=null && found.isSupported){shader=found;break;}}
   if(shader==null){throw new InvalidDataException("PSP has no available supported shader: Standard, URP/Lit, Unlit/Color, Unlit/Texture and Sprites/Default were unavailable. Accessory skipped.");}a.ShaderName=shader.name;
   foreach(PspMaterialData m in a.data.materials){
    Material material=new Material(shader);a.materials.Add(material);material.name="Pinozen PSP "+m.name;
    Color colour=new Color(m.color[0],m.color[1],m.color[2],m.color[3]);
    if(material.HasProperty("_Color")){material.SetColor("_Color",colour);}
    if(material.HasProperty("_BaseColor")){material.SetColor("_BaseColor",colour);}
    // The 1x1 texture carries the colour only for shaders that expose no colour property but do
    // sample _MainTex. Apply(false,true) uploads it and drops the CPU-side copy.
    if(!material.HasProperty("_Color") && !material.HasProperty("_BaseColor") && material.HasProperty("_MainTex")){
     Texture2D t=new Texture2D(1,1,TextureFormat.RGBA32,false,false);a.solidTextures.Add(t);t.name="Pinozen PSP solid "+m.name;t.SetPixels(new[]{colour});t.Apply(false,true);material.SetTexture("_MainTex",t);
    }
    if(material.HasProperty("_Metallic")){material.SetFloat("_Metallic",m.metallic);}
    // Smoothness is the inverse of roughness; for example, roughness 0.25 gives 0.75.
    if(material.HasProperty("_Glossiness")){material.SetFloat("_Glossiness",1f-m.roughness);}
    if(material.HasProperty("_Smoothness")){material.SetFloat("_Smoothness",1f-m.roughness);}
    // The colour is scaled by its strength: emission (1,0.5,0) at strength 2 gives (2,1,0), which
    // goes above 1 for HDR.
    if(m.emission!=null && m.emission.Length==3 && m.emissionStrength>0f && material.HasProperty("_EmissionColor")){
     material.EnableKeyword("_EMISSION");
     material.SetColor("_EmissionColor",new Color(m.emission[0],m.emission[1],m.emission[2])*m.emissionStrength);
    }
   }
   foreach(PspMeshData md in a.data.meshes){
    // Positions are packed as flat xyz floats, so 9 floats give 3 vertices; normals and UVs are
    // read with the same count.
    Mesh mesh=new Mesh();a.meshes.Add(mesh);mesh.name="Pinozen PSP "+md.name;int count=md.vertices.Length/3;
    // 16-bit indices can only address vertices 0..65535, so larger meshes need 32-bit indices.
    if(count>65535){mesh.indexFormat=IndexFormat.UInt32;}
    Vector3[] vertices=new Vector3[count],normals=new Vector3[count];Vector2[] uv=new Vector2[count];
    for(int i=0;i<count;i++){
     vertices[i]=new Vector3(md.vertices[i*3],md.vertices[i*3+1],md.vertices[i*3+2]);
     normals[i]=new Vector3(md.normals[i*3],md.normals[i*3+1],md.normals[i*3+2]);
     uv[i]=new Vector2(md.uv[i*2],md.uv[i*2+1]);
    }
    // Bounds are computed before UploadMeshData(true), which frees the CPU copy and leaves the
    // mesh unreadable from script.
    mesh.vertices=vertices;mesh.normals=normals;mesh.uv=uv;mesh.triangles=md.triangles;mesh.RecalculateBounds();mesh.UploadMeshData(true);
   }
   return a;
  }catch{a.Dispose();throw;}
 }
 /// <summary>
 /// Rejects missing files, empty files and files larger than the limit before reading any text.
 /// </summary>
 private static string Read(string directory,string filename,long limit){string path=Path.Combine(directory,filename);FileInfo info=new FileInfo(path);if(!info.Exists){throw new FileNotFoundException("Missing "+filename+" next to Pinozen.dll.");}if(info.Length<=0 || info.Length>limit){throw new InvalidDataException("Invalid size for "+filename+".");}return File.ReadAllText(path);}
 /// <summary>
 /// Builds a root under owner with one child per mesh, indexed in parallel with data.meshes.
 /// Children share this instance's meshes and materials, so destroying the returned object does not
 /// free them.
 /// </summary>
 internal GameObject Create(Transform owner,int layer){
  GameObject root=new GameObject("Pinozen orbit accessory");
  try{
   root.AddComponent<VALBERA.Pinozen.PinozenPspMarker>();root.layer=layer;root.transform.SetParent(owner,false);
   for(int i=0;i<meshes.Count;i++){
    GameObject child=new GameObject(data.meshes[i].name);child.layer=layer;child.transform.SetParent(root.transform,false);
    MeshFilter filter=child.AddComponent<MeshFilter>();filter.sharedMesh=meshes[i];MeshRenderer renderer=child.AddComponent<MeshRenderer>();renderer.sharedMaterial=materials[data.meshes[i].material];renderer.shadowCastingMode=ShadowCastingMode.On;renderer.receiveShadows=true;
   }
   return root;
  }catch{UnityEngine.Object.Destroy(root);throw;}
 }
 /// <summary>
 /// Returns the skinned mesh for a SkinnedMeshRenderer, otherwise the MeshFilter's mesh, or null
 /// when there is no filter.
 /// </summary>
 internal static Mesh RendererMesh(Renderer renderer){SkinnedMeshRenderer skinned=renderer as SkinnedMeshRenderer;if(skinned!=null){return skinned.sharedMesh;}MeshFilter filter=renderer.GetComponent<MeshFilter>();return filter==null?null:filter.sharedMesh;}
 /// <summary>
 /// Keeps only letters and digits, lowercased, so "Hand_R.001" becomes "handr001"; null gives an
 /// empty string.
 /// </summary>
 internal static string Normalize(string name){if(name==null){return "";}StringBuilder builder=new StringBuilder();foreach(char c in name){if(char.IsLetterOrDigit(c)){builder.Append(char.ToLowerInvariant(c));}}return builder.ToString();}
 private static Vector3 V(float[] a){return new Vector3(a[0],a[1],a[2]);}
 /// <summary>
 /// Destroy is deferred by Unity; clearing the lists makes a second Dispose a no-op.
 /// </summary>
 public void Dispose(){
  foreach(Mesh mesh in meshes){if(mesh!=null){UnityEngine.Object.Destroy(mesh);}}
  foreach(Material material in materials){if(material!=null){UnityEngine.Object.Destroy(material);}}
  foreach(Texture2D texture in solidTextures){if(texture!=null){UnityEngine.Object.Destroy(texture);}}
  meshes.Clear();materials.Clear();solidTextures.Clear();
 }
 /// <summary>
 /// Holds the 1x1 colour textures made for shaders that have only _MainTex; they are released with
 /// the meshes and materials.
 /// </summary>
 private readonly List<Texture2D> solidTextures=new List<Texture2D>();
 }
}

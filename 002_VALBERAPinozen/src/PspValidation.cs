/*
 * Checks parsed model and hand-attachment data against fixed rules and throws InvalidDataException
 * with a message at the first rule broken. Small helpers check array length and finiteness, and
 * that bounds are ordered and of sane size. Model and Attachments compose these helpers with
 * per-field range checks.
 */
using UnityEngine;
using System;
using System.IO;
using System.Security.Cryptography;
namespace VALBERA.Pinozen{
 [Serializable] public sealed class PspHandAttachment{public string rendererName;public PspBounds referenceBounds;public float[] position;public float[] rotation;public float[] scale;}
 [Serializable] public sealed class PspAttachmentData{public int schema;public PspHandAttachment right;public PspHandAttachment left;}
 internal static class PspValidation{
  internal static bool Finite(float n){return !float.IsNaN(n)&&!float.IsInfinity(n);}
  private static void Check(bool condition,string message){if(!condition){throw new InvalidDataException(message);}}
  /// <summary>
  /// Requires a non-null array of exactly size elements, all finite.
  /// </summary>
  private static void Array(float[] values,int size,string name){
   Check(values!=null && values.Length==size,"Invalid "+name+" dimensions.");
   foreach(float value in values){Check(Finite(value),"Non-finite "+name+".");}
  }
  private static void Bounds(PspBounds bounds,string name){
   Check(bounds!=null,"Missing "+name+".");Array(bounds.min,3,name);Array(bounds.max,3,name);double extentSquared=0;
   for(int i=0;i<3;i++){Check(bounds.max[i]>=bounds.min[i],"Reversed "+name+".");double e=bounds.max[i]-bounds.min[i];extentSquared+=e*e;}
   // This is the squared diagonal, so the diagonal must lie between 1e-7 and 1e6; extents (1,2,2)
   // give 9, a diagonal of 3.
   Check(extentSquared>1e-14 && extentSquared<1e12,"Invalid "+name+" extent.");
  }
  internal static void Model(PspModelData data){
   // Only schema 1 is accepted.
   Check(data!=null && data.schema==1,"Unsupported PSP model schema.");
   Check(data.materials!=null && data.materials.Length>0 && data.materials.Length<=64,"Invalid PSP material count.");
   Check(data.meshes!=null && data.meshes.Length>0 && data.meshes.Length<=256,"Invalid PSP mesh count.");Bounds(data.bounds,"PSP bounds");
   foreach(PspMaterialData material in data.materials){
    Check(material!=null,"Missing PSP material.");Array(material.color,4,"PSP color");foreach(float c in material.color){Check(c>=0 && c<=1,"PSP color outside 0..1.");}
    Check(Finite(material.metallic)&&material.metallic>=0&&material.metallic<=1,"Invalid PSP metallic value.");
    Check(Finite(material.roughness)&&material.roughness>=0&&material.roughness<=1,"Invalid PSP roughness value.");
    Check(Finite(material.emissionStrength)&&material.emissionStrength>=0&&material.emissionStrength<=8,"Invalid PSP emission strength.");
    // An empty emission array is treated the same as an absent one.
    if(material.emission!=null && material.emission.Length!=0){Array(material.emission,3,"PSP emission");foreach(float c in material.emission){Check(c>=0&&c<=1,"PSP emission color outside 0..1.");}}
   }
   long total=0,indices=0;
   foreach(PspMeshData mesh in data.meshes){
    Check(mesh!=null && mesh.vertices!=null && mesh.vertices.Length%3==0,"Invalid PSP vertices.");int v=mesh.vertices.Length/3;Check(v>0 && v<=200000,"Invalid PSP vertex count.");
    // The vertex array is checked again for finiteness, and normals and UVs must match the vertex
    // count v.
    Array(mesh.vertices,v*3,"PSP vertices");Array(mesh.normals,v*3,"PSP normals");Array(mesh.uv,v*2,"PSP UV");
    Check(mesh.material>=0 && mesh.material<data.materials.Length,"Invalid PSP material index.");
    Check(mesh.triangles!=null && mesh.triangles.Length>0 && mesh.triangles.Length%3==0,"Invalid PSP triangles.");
    foreach(int index in mesh.triangles){Check(index>=0&&index<v,"PSP triangle index is out of bounds.");}
    for(int i=0;i<v;i++){
     double normalLength=0;
     for(int axis=0;axis<3;axis++){
      // Each vertex must lie within the declared model bounds, allowing a tolerance of 0.0001.
      float position=mesh.vertices[3*i+axis];Check(position>=data.bounds.min[axis]-0.0001f&&position<=data.bounds.max[axis]+0.0001f,"PSP vertex lies outside declared bounds.");
      double n=mesh.normals[3*i+axis];normalLength+=n*n;
     }
     // The squared length must lie between 0.01 and 4, so normals between 0.1 and 2 long pass;
     // they need not be unit length.
     Check(normalLength>0.01&&normalLength<4,"Invalid PSP normal length.");
    }
    // Totals add up across meshes, so validation fails at the first mesh that pushes the model
    // past 500000 vertices or 1500000 indices.
    total+=v;indices+=mesh.triangles.Length;Check(total<=500000 && indices<=1500000,"PSP model exceeds geometry budget.");
   }
  }
  internal static void Attachments(PspAttachmentData data){
   // At least one hand must be present; each hand that is given is checked on its own.
   Check(data!=null && data.schema==1,"Unsupported PSP attachment schema.");Check(data.right!=null||data.left!=null,"No PSP hand attachment provided.");
   if(data.right!=null){Hand(data.right);}if(data.left!=null){Hand(data.left);}
  }
  private static void Hand(PspHandAttachment hand){
   Check(!string.IsNullOrWhiteSpace(hand.rendererName)&&hand.rendererName.Length<160,"Missing PSP hand renderer name.");
   Bounds(hand.referenceBounds,"hand reference bounds");Array(hand.position,3,"hand position");Array(hand.rotation,4,"hand rotation");Array(hand.scale,3,"hand scale");
   // The squared quaternion norm must lie between 0.98 and 1.02, which allows small rounding
   // error.
   double quatLength=0;foreach(float q in hand.rotation){quatLength+=(double)q*q;}Check(quatLength>.98&&quatLength<1.02,"Hand rotation quaternion must be normalized.");
   // Negative scales are allowed; only magnitudes near zero or at least 1e6 fail.
   foreach(float s in hand.scale){Check(Math.Abs(s)>1e-8&&Math.Abs(s)<1e6,"Invalid hand attachment scale.");}
   foreach(float p in hand.position){Check(Math.Abs(p)<1e6,"Invalid hand attachment offset.");}
  }
 }
}

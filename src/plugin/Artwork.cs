/*
 * Load reads a mesh bundle embedded in the plugin assembly into a static list of parts, checking
 * every count and index and rejecting leftover bytes. Create then adds one child object per loaded
 * part under the given root, reusing a material taken from the fermenter prefab. Load must run
 * before Create, and Create's new materials and textures are added to the caller's resources list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CrowsNest
{
 internal static class Artwork
 {
  /// <summary>
  /// One mesh read from the bundle. Kind 1 renders with the shared fermenter material, and any
  /// other value gets its own colored copy.
  /// </summary>
  private sealed class Part
  {
   internal string Name;
   internal int Kind;
   internal Color Color;
   internal Mesh Mesh;
  }
  private static readonly List<Part> parts = new List<Part>();
  internal static void Load()
  {
   using(Stream s=typeof(Plugin).Assembly.GetManifestResourceStream("CrowsNest.patched.cnb"))
   using(BinaryReader r=new BinaryReader(s))
   {
    if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(4))!="CNB1")throw new InvalidDataException("Unknown mesh format");
    int partCount=r.ReadInt32();
    if(partCount<1||partCount>100)throw new InvalidDataException("Invalid mesh count");
    for(int i=0;i<partCount;i++)
    {
     int nameLength=r.ReadInt32();
     if(nameLength<1||nameLength>256)throw new InvalidDataException("Invalid name");
     // Stream order here is the name bytes, Kind as an Int32, then the color as four floats in r,
     // g, b, a order.
     var part=new Part{Name=System.Text.Encoding.UTF8.GetString(r.ReadBytes(nameLength)),Kind=r.ReadInt32(),Color=new Color(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle())};
     int vertexCount=r.ReadInt32();
     if(vertexCount<3||vertexCount>65000)throw new InvalidDataException("Invalid vertex count");
     var vertices=new Vector3[vertexCount];
     var normals=new Vector3[vertexCount];
     var uvs=new Vector2[vertexCount];
     // Each vertex is eight interleaved floats: position xyz, normal xyz, uv xy; e.g. 3 vertices
     // take 96 bytes.
     for(int v=0;v<vertexCount;v++){vertices[v]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());normals[v]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());uvs[v]=new Vector2(r.ReadSingle(),r.ReadSingle());}
     int indexCount=r.ReadInt32();
     // The index count must be a multiple of three, so 6 indices make two triangles.
     if(indexCount<3||indexCount>200000||indexCount%3!=0)throw new InvalidDataException("Invalid triangle count");
     var indices=new int[indexCount];
     for(int index=0;index<indexCount;index++){indices[index]=r.ReadInt32();if(indices[index]<0||indices[index]>=vertexCount)throw new InvalidDataException("Invalid triangle index");}
     // Parts are added as each finishes, so a failure in a later part leaves earlier ones in the
     // list.
     part.Mesh=new Mesh{name="CN_"+part.Name};part.Mesh.vertices=vertices;part.Mesh.normals=normals;part.Mesh.uv=uvs;part.Mesh.triangles=indices;part.Mesh.RecalculateBounds();parts.Add(part);
    }
    // Any bytes left after the last part mark the bundle as malformed.
    if(s.Position!=s.Length)throw new InvalidDataException("Unexpected mesh data");
   }
   Plugin.Log.LogInfo("Loaded approved C geometry: "+parts.Count+" parts.");
  }
  internal static void Create(Transform root,Ship ship,List<UnityEngine.Object> resources)
  {
   // Without a graphics device nothing is built and nothing is thrown.
   if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
   Material fermenter=null;
   GameObject fermenterPrefab=ZNetScene.instance?ZNetScene.instance.GetPrefab("fermenter"):null;
   if(fermenterPrefab)foreach(MeshRenderer renderer in fermenterPrefab.GetComponentsInChildren<MeshRenderer>(true))foreach(Material material in renderer.sharedMaterials)if(material&&material.name.StartsWith("fermenter",StringComparison.OrdinalIgnoreCase)){fermenter=material;break;}
   // Callers must handle this exception when the fermenter material is missing.
   if(!fermenter)throw new InvalidOperationException("Native fermenter material not available; keeping vanilla mast interaction.");
   foreach(Part part in parts)
   {
    GameObject go=new GameObject(part.Name);go.transform.SetParent(root,false);
    var filter=go.AddComponent<MeshFilter>();filter.sharedMesh=part.Mesh;
    var renderer=go.AddComponent<MeshRenderer>();
    if(part.Kind==1)renderer.sharedMaterial=fermenter;
    else
    {
     var material=new Material(fermenter);material.name="CN_"+part.Name;
     // A 2x2 texture filled with the part's color serves as the main texture, and _Color is set to
     // white so the color is not tinted again.
     var swatch=new Texture2D(2,2,TextureFormat.RGBA32,false);swatch.name="CN_solid";swatch.SetPixels(new Color[]{part.Color,part.Color,part.Color,part.Color});swatch.Apply();
     material.mainTexture=swatch;if(material.HasProperty("_Color"))material.SetColor("_Color",Color.white);
     // The fermenter's normal and metallic maps are cleared so they don't show on the flat color.
     if(material.HasProperty("_BumpMap"))material.SetTexture("_BumpMap",null);
     if(material.HasProperty("_MetallicTex"))material.SetTexture("_MetallicTex",null);
     renderer.sharedMaterial=material;resources.Add(material);resources.Add(swatch);
    }
   }
  }
 }
}

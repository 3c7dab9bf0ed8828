/*
 * Builds port-aware replacement materials for boat water masks and loads their shader from an
 * asset bundle embedded in the assembly. IsMask recognises a mask filter, and Create fills a new
 * material with the mask-to-boat transform and up to eight port centres and sizes. LoadShader
 * caches the bundle and shader, and Release unloads both so the next LoadShader starts over.
 */
using System;
using System.IO;
using UnityEngine;

namespace BetterRowing
{
    public static class OarPortWaterMask
    {
        public const string ShaderName="BetterRowing/WaterMaskWithPorts";
        public const string ShaderPath="Assets/BetterRowing/Rendering/OarPortWaterMask.shader";
        private static AssetBundle _bundle;private static Shader _shader;
        public static bool IsMask(MeshFilter filter)
        {
            var renderer=filter.GetComponent<MeshRenderer>(); if(!renderer)return false;
            // Materials already switched to this mod's shader still count, as does any filter
            // whose name contains watermask in any letter case.
            foreach(var material in renderer.sharedMaterials) if(material&&material.shader&&(material.shader.name=="Custom/WaterMask"||material.shader.name==ShaderName))return true;
            return filter.name.IndexOf("watermask",StringComparison.OrdinalIgnoreCase)>=0;
        }
        public static Material Create(Material original,Shader shader,Transform mask,Transform boat,RowingPortData[] ports)
        {
            if(!shader||!shader.isSupported)throw new InvalidOperationException("Oar-port water-mask shader unavailable.");
            // The shader arrays are fixed at eight entries, so one to eight ports are accepted;
            // unused slots stay zero.
            if(ports.Length==0||ports.Length>8)throw new InvalidOperationException("Unexpected water-mask port count.");
            // Keeps the original material's render queue, falling back to 2899 only when no
            // original is given.
            var result=new Material(shader){name="BetterRowing_PortWaterMask"}; result.renderQueue=original?original.renderQueue:2899;
            result.SetMatrix("_MaskToBoat",boat.worldToLocalMatrix*mask.localToWorldMatrix);
            var centres=new Vector4[8];var sizes=new Vector4[8];
            // The w component carries the port side; only half of size.y and size.z are passed on.
            for(int i=0;i<ports.Length;i++){var p=ports[i];centres[i]=new Vector4(p.position.x,p.position.y,p.position.z,p.side);sizes[i]=new Vector4(p.size.y*.5f,p.size.z*.5f,0,0);}
            result.SetInt("_PortCount",ports.Length);result.SetVectorArray("_PortCentres",centres);result.SetVectorArray("_PortSizes",sizes);
            return result;
        }
        internal static Shader LoadShader()
        {
            if(_shader)return _shader;
            using(var stream=typeof(OarPortWaterMask).Assembly.GetManifestResourceStream("BetterRowing.rendering.bundle"))
            using(var memory=new MemoryStream()){if(stream==null)throw new InvalidDataException("Missing port water rendering resource.");stream.CopyTo(memory);_bundle=AssetBundle.LoadFromMemory(memory.ToArray());}
            if(!_bundle)throw new InvalidDataException("Could not load port water rendering resource.");
            _shader=_bundle.LoadAsset<Shader>(ShaderPath);
            // Unloads before throwing so a later call retries from the embedded resource.
            if(!_shader||!_shader.isSupported){Release();throw new InvalidDataException("Port water rendering is unsupported on this graphics device.");}
            return _shader;
        }
        /// <summary>
        /// Unload(true) also destroys assets loaded from the bundle, including the cached shader.
        /// </summary>
        internal static void Release(){if(_bundle)_bundle.Unload(true);_bundle=null;_shader=null;}
    }
}

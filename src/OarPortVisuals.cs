/*
 * Cuts oar-port openings into a boat's visible meshes and gives its water-mask renderers
 * port-aware materials, recording each swap so it can be reversed. Show installs only once; if
 * installing throws, Hide undoes whatever was done and the exception is passed on. Install walks
 * every mesh filter under the boat, inactive ones included. Water-mask filters get one
 * OarPortWaterMask material per slot, and other meshes whose boat-space bounds touch a port cutter
 * are replaced by an OarPortMesh.Cut copy, after which OarPortFrames adds frame geometry. Hide and
 * Dispose restore only items still showing this object's copies, and destroy all copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BetterRowing
{
    public sealed class OarPortVisuals : IDisposable
    {
        private readonly Transform _boat;
        private readonly Func<MeshFilter,bool> _exclude;
        /// <summary>
        /// Index-aligned: _filters[i] had _originals[i] and now shows _copies[i]; the three mask
        /// lists pair up the same way.
        /// </summary>
        private readonly List<MeshFilter> _filters=new List<MeshFilter>();
        private readonly List<Mesh> _originals=new List<Mesh>();
        private readonly List<Mesh> _copies=new List<Mesh>();
        private readonly List<MeshRenderer> _maskRenderers=new List<MeshRenderer>();
        private readonly List<Material[]> _maskOriginals=new List<Material[]>();
        private readonly List<Material[]> _maskCopies=new List<Material[]>();
        private GameObject _frames; private Mesh _frameMesh;
        public bool Installed { get; private set; }
        public OarPortVisuals(Transform boat,Func<MeshFilter,bool> exclude=null){_boat=boat;_exclude=exclude;}
        public void Show(RowingPortData[] ports,Shader waterShader)
        {
            if(Installed)return;
            try{Install(ports,waterShader);Installed=true;}
            catch{Hide();throw;}
        }
        private void Install(RowingPortData[] ports,Shader waterShader)
        {
            if(ports.Length==0)throw new InvalidOperationException("No fitted oar-port layout for this boat.");
            var bounds=ports.SelectMany(p=>p.Cutters).ToArray();
            // ToArray snapshots the filters before any mesh is swapped; BetterRowing-prefixed
            // objects are skipped so this mod's own generated objects are never cut.
            foreach(var filter in _boat.GetComponentsInChildren<MeshFilter>(true).Where(f=>f.sharedMesh!=null&&(_exclude==null||!_exclude(f))&&!f.name.StartsWith("BetterRowing",StringComparison.Ordinal)).ToArray())
            {
                if(OarPortWaterMask.IsMask(filter))
                {
                    var renderer=filter.GetComponent<MeshRenderer>();
                    var originals=renderer.sharedMaterials;
                    var copies=new Material[originals.Length];
                    // The lists are filled before the copies exist, so if Create throws partway,
                    // Hide still destroys the materials made so far.
                    _maskRenderers.Add(renderer);_maskOriginals.Add(originals);_maskCopies.Add(copies);
                    for(int i=0;i<copies.Length;i++)
                        copies[i]=OarPortWaterMask.Create(originals[i],waterShader,filter.transform,_boat,ports);
                    renderer.sharedMaterials=copies;
                    continue;
                }
                var m=_boat.worldToLocalMatrix*filter.transform.localToWorldMatrix;
                var source=filter.sharedMesh;var b=BoatBounds(source.bounds,m);
                // Cheap box test: meshes touching no port cutter are left unchanged.
                if(!bounds.Any(v=>v.Intersects(b)))continue;
                var cut=OarPortMesh.Cut(source,m,bounds,true);
                _filters.Add(filter);_originals.Add(source);_copies.Add(cut);filter.sharedMesh=cut;
            }
            // Throwing here lets Show's catch restore any mask materials already swapped.
            if(_copies.Count==0)throw new InvalidOperationException("Port layout does not intersect this boat's meshes.");
            Material material=null;
            foreach(var filter in _filters){var renderer=filter.GetComponent<MeshRenderer>();if(renderer&&renderer.sharedMaterial){material=renderer.sharedMaterial;break;}}
            _frames=OarPortFrames.Create(_boat,ports,material);_frameMesh=_frames.GetComponentInChildren<MeshFilter>().sharedMesh;
        }
        /// <summary>
        /// Transforms all eight corners and encloses them, giving an axis-aligned box in boat
        /// space. Bits 0, 1 and 2 of i pick the x, y and z signs, so i=5 is the (+,-,+) corner.
        /// </summary>
        private static Bounds BoatBounds(Bounds source,Matrix4x4 matrix)
        {
            var result=new Bounds(matrix.MultiplyPoint3x4(source.center),Vector3.zero);
            for(int i=0;i<8;i++)result.Encapsulate(matrix.MultiplyPoint3x4(source.center+Vector3.Scale(source.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1))));
            return result;
        }
        public void Hide()
        {
            for(int m=0;m<_maskRenderers.Count;m++)
            {
                if(!_maskRenderers[m])continue;
                var materials=_maskRenderers[m].sharedMaterials;
                for(int i=0;i<materials.Length&&i<_maskCopies[m].Length;i++)
                    if(materials[i]==_maskCopies[m][i])materials[i]=_maskOriginals[m][i];
                _maskRenderers[m].sharedMaterials=materials;
            }
            foreach(var materials in _maskCopies)foreach(var material in materials)Destroy(material);
            _maskRenderers.Clear();_maskOriginals.Clear();_maskCopies.Clear();
            for(int i=0;i<_filters.Count;i++)if(_filters[i]&&_filters[i].sharedMesh==_copies[i])_filters[i].sharedMesh=_originals[i];
            foreach(var m in _copies)Destroy(m);
            _filters.Clear();_originals.Clear();_copies.Clear();Destroy(_frames);Destroy(_frameMesh);_frames=null;_frameMesh=null;Installed=false;
        }
        public void Dispose(){Hide();}
        /// <summary>
        /// Skips null or already destroyed objects; DestroyImmediate is used outside play mode,
        /// where Destroy is not allowed.
        /// </summary>
        private static void Destroy(UnityEngine.Object value){if(!value)return;if(Application.isPlaying)UnityEngine.Object.Destroy(value);else UnityEngine.Object.DestroyImmediate(value);}
    }
}

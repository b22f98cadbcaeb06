using System;
using System.IO;
using UnityEngine;

namespace Common.Graphics
{
    // A skinned mesh's binding: its root bone and bone names, by path under the model.
    [Serializable]
    public class SkinnedMeshInfo
    {
        public string rootBone = string.Empty;
        public string[] bones = new string[0];

        public void Save(BinaryWriter w)
        {
            w.Write(rootBone ?? string.Empty);
            w.Write(bones != null ? bones.Length : 0);
            if (bones != null)
            {
                foreach (var bone in bones) w.Write(bone ?? string.Empty);
            }
        }
    }

    // What VFXffectData keeps per effect part: its index in the component array and its LOD.
    [Serializable]
    public class VFXInfo
    {
        public int index;
        public int lod;

        public int GetLOD()
        {
            return lod;
        }

        public void SetLOD(int value)
        {
            lod = value;
        }

        protected void Init(int _index, Component component, Transform root)
        {
            index = _index;
            lod = VFXffectData.ParseLOD(component.transform, root);
        }
    }

    // A particle system's original figures, as SceneVFXRoot.OriPSInfo keeps them.
    [Serializable]
    public class VFXInfo_PS : VFXInfo
    {
        public int maxParticle;

        public void Init(int _index, ParticleSystem ps, Transform root)
        {
            base.Init(_index, ps, root);
            maxParticle = ps.main.maxParticles;
        }
    }

    [Serializable]
    public class VFXInfo_TR : VFXInfo
    {
        public void Init(int _index, TrailRenderer tr, Transform root)
        {
            base.Init(_index, tr, root);
        }
    }
}

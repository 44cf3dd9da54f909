// Stand-in for CodeWalker.Core's clip dictionaries (.ycd): clips, animations and their frame values, saved through
// the stand-in's own resource serialisation (Rsc). A sequence holds every track's value per frame.
using System.Collections.Generic;
using SharpDX;

namespace CodeWalker.GameFiles
{
    public struct AnimationBoneId { public ushort BoneId { get; set; } public byte Track { get; set; } }

    public class Sequence { internal Vector4[][] Values; }   // [track][frame]

    public class Animation
    {
        public ushort Frames { get; set; }
        public float Duration { get; set; }
        public ResourceSimpleList64_s<AnimationBoneId> BoneIds { get; set; }
        public ResourcePointerList64<Sequence> Sequences { get; set; }

        public struct FramePosition { public int Frame0; public int Frame1; public float Alpha0; public float Alpha1; }

        public Vector4 EvaluateVector4(FramePosition frame, int boneIndex, bool interpolate)
        {
            // This stub always reads the first sequence, while CodeWalker picks the sequence that
            // holds the requested frame.
            var v = Sequences.data_items[0].Values[boneIndex];
            return interpolate ? v[frame.Frame0] * frame.Alpha0 + v[frame.Frame1] * frame.Alpha1 : v[frame.Frame0];
        }

        public Quaternion EvaluateQuaternion(FramePosition frame, int boneIndex, bool interpolate)
        {
            var v = Sequences.data_items[0].Values[boneIndex];
            var q0 = new Quaternion(v[frame.Frame0]);
            return interpolate ? Quaternion.Slerp(q0, new Quaternion(v[frame.Frame1]), frame.Alpha1) : q0;
        }
    }

    public class ClipBase { internal string Name; public string ShortName => Name; }
    public class ClipAnimation : ClipBase
    {
        public Animation Animation { get; set; }
        public float StartTime { get; set; }
        public float EndTime { get; set; }
        public float Rate { get; set; }
    }
    public class ClipAnimationsEntry
    {
        public Animation Animation { get; set; }
        public float StartTime { get; set; }
        public float EndTime { get; set; }
        public float Rate { get; set; }
    }
    public class ClipAnimationList : ClipBase { public ResourceSimpleArray<ClipAnimationsEntry> Animations { get; set; } }
    public class ClipMapEntry { public ClipBase Clip { get; set; } }

    // Clips are keyed by the hash of their name.
    public class YcdFile : GameFile, PackedFile
    {
        public Dictionary<MetaHash, ClipMapEntry> ClipMap { get; set; }
        public void Load(byte[] data, RpfFileEntry entry) { Name = entry?.Name; ClipMap = Rsc.Load<Dictionary<MetaHash, ClipMapEntry>>(data); }
    }
}

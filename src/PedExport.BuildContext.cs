/*
 * Turns a ped's skeleton, drawables and animation clips into posed matrices and glTF animation
 * data. PedBuildContext looks up assets by name hash, builds world matrices from local bone
 * transforms by following parent links, and samples clips at a fixed frame rate into per-bone
 * arrays. ComputeFrameMatrices takes a ClipData from BuildClipData and feeds its frames back into
 * the same pose builder. tagToIdx is shared by clip sampling and BoneIndexMapper to turn bone tags
 * into skeleton indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using CodeWalker.GameFiles;
using BV3 = SharpDX.Vector3;

static partial class PedExport
{
    /// <summary>
    /// Accumulator for one glTF animation, passed by ref so AddGltfChannel can append to it;
    /// TimeAccessor is the input accessor of every sampler added.
    /// </summary>
    struct AnimationTrackState
    {
        public bool hold;
        public JsonArray samplers;
        public int TimeAccessor;
        public int keys;
        public JsonArray channels;
    }


    /// <summary>
    /// Scratch state for one pose evaluation; done marks bones whose entry in WorldMatrices is
    /// already final.
    /// </summary>
    struct PoseState
    {
        public bool[] done;
        public Matrix4x4[] WorldMatrices;
        public Vector3[] Translations;
        public Quaternion[] Rotations;
        public Vector3[] Scales;
        public Matrix4x4 RootTransform;
    }

    struct ExportState
    {
        public List<TextureDictionary> texDicts;
        public bool[] done;
        public Matrix4x4[] world;
        public Bone[] bones;
        public int BoneCount;
    }

    sealed class PedBuildContext
    {
        public YddFile DrawableDict;
        public Dictionary<uint, RpfFileEntry> folderFiles;
        public YtdFile TextureDict;
        public Dictionary<ushort, int> tagToIdx;
        public int BoneCount;
        public Matrix4x4 rootM;
        public Bone[] bones;
        public Vector3 headCenterBind;
        public Matrix4x4[] invBind;
        public int headIdx;
        public List<Prim> prims;
        public Vector3[] LocalTranslations;
        public Quaternion[] LocalRotations;
        public Vector3[] LocalScales;
        public float lift;
        public Gun gun;
        public int handIdx;
        public GlbBuilder Gltf;
        public Func<AnimationBoneId, bool> TrackFilter;


        /// <summary>
        /// Checks the loaded dictionary first, then a folder file with the same hash that ends in
        /// .ydd, and returns that file's first drawable; folderFiles must be non-null because it is
        /// read without a check.
        /// </summary>
        public Drawable FindDrawable(string name)
        {
            var gh = JenkHash.GenHash(name.ToLowerInvariant());
            if (DrawableDict?.Dict != null && DrawableDict.Dict.TryGetValue(gh, out var dd)) return dd;
            if (folderFiles.TryGetValue(gh, out var de) && de.NameLower.EndsWith(".ydd"))
                return PedExport.Load<YddFile>(de).Drawables?.FirstOrDefault();
            return null;
        }

        public Texture FindTexture(string name)
        {
            if (name == null) return null;
            var gh = JenkHash.GenHash(name.ToLowerInvariant());
            if (TextureDict?.TextureDict?.Dict != null && TextureDict.TextureDict.Dict.TryGetValue(gh, out var t)) return t;
            if (folderFiles.TryGetValue(gh, out var te) && te.NameLower.EndsWith(".ytd"))
            {
                var td = PedExport.Load<YtdFile>(te).TextureDict;
                // Inside the .ytd the match is by exact, case-sensitive Name, unlike the lowercase
                // hash used to find the file.
                return td?.Textures?.data_items?.FirstOrDefault(key => key != null && key.Name == name);
            }
            return null;
        }

        /// <summary>
        /// The three arrays must hold at least BoneCount entries; root defaults to rootM when not
        /// given.
        /// </summary>
        public Matrix4x4[] ComputeWorldMatrices(Vector3[] t, Quaternion[] r, Vector3[] s, Matrix4x4? root = null)
        {
            var pose = default(PoseState);
            pose.Translations = t;
            pose.Rotations = r;
            pose.Scales = s;
            pose.WorldMatrices = new Matrix4x4[BoneCount];
            pose.done = new bool[BoneCount];
            pose.RootTransform = root ?? rootM;
            for (int i = 0; i < BoneCount; i++) ComputeWorldMatrix(i, ref pose);
            return pose.WorldMatrices;
        }

        /// <summary>
        /// Memoized recursion that fills parents before children: world = local * parentWorld, and
        /// a bone whose parent index is negative, out of range or itself uses RootTransform.
        /// Example: bone 0 has parent -1 and bone 2 has parent 0, so W0 = L0 * root and W2 = L2 *
        /// W0.
        /// </summary>
        public Matrix4x4 ComputeWorldMatrix(int i, ref PoseState pose)
        {
            if (pose.done[i]) return pose.WorldMatrices[i];
            var m = PedExport.ComposeTransform(pose.Translations[i], pose.Rotations[i], pose.Scales[i]);
            int p = bones[i].ParentIndex;
            pose.WorldMatrices[i] = m * ((p >= 0 && p < BoneCount && p != i) ? ComputeWorldMatrix(p, ref pose) : pose.RootTransform);
            pose.done[i] = true;
            return pose.WorldMatrices[i];
        }



        /// <summary>
        /// Moves the bind-space head point back into head-bone space with the inverse bind matrix,
        /// then into the posed world.
        /// </summary>
        public Vector3 ComputeHeadCenter(Matrix4x4[] w) => Vector3.Transform(headCenterBind, invBind[headIdx] * w[headIdx]);

        /// <summary>
        /// Linear-blend skins each vertex with the weights as given, keeping only Y; returns
        /// float.MaxValue when there are no vertices.
        /// </summary>
        public float LowestSkinnedY(Matrix4x4[] w)
        {
            var sk = new Matrix4x4[BoneCount];
            for (int i = 0; i < BoneCount; i++) sk[i] = invBind[i] * w[i];
            float lo = float.MaxValue;
            foreach (var pr in prims)
                for (int i = 0; i < pr.Positions.Count; i++)
                {
                    float y = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        float wt = pr.JointWeights[i][k];
                        if (wt > 0) y += Vector3.Transform(pr.Positions[i], sk[pr.JointIndices[i][k]]).Y * wt;
                    }
                    if (y < lo) lo = y;
                }
            return lo;
        }

        /// <summary>
        /// Starts from the rest pose, overrides only the bones that have tracks at frame f (f must
        /// be below cd.Frames), keeps rest scales, and lifts the root by lift + off.
        /// </summary>
        public Matrix4x4[] ComputeFrameMatrices(PedExport.ClipData cd, int f, float off = 0)
        {
            var t = (Vector3[])LocalTranslations.Clone();
            var r = (Quaternion[])LocalRotations.Clone();
            foreach (var kv in cd.TranslationTracks) t[kv.Key] = kv.Value[f];
            foreach (var kv in cd.RotationTracks) r[kv.Key] = kv.Value[f];
            return ComputeWorldMatrices(t, r, LocalScales, Matrix4x4.CreateTranslation(0, lift + off, 0));
        }


        /// <summary>
        /// Returns null when no usable part remains, or when any entry of an animation list has a
        /// null animation.
        /// </summary>
        public ClipData BuildClipData(ClipMapEntry cme, int fps, bool log)
        {
            var parts = new List<(Animation A, float S, float E, float R)>();
            if (cme.Clip is ClipAnimation ca) parts.Add((ca.Animation, ca.StartTime, ca.EndTime, ca.Rate));
            else if (cme.Clip is ClipAnimationList cl && cl.Animations?.Data != null)
                foreach (var e in cl.Animations.Data)
                    if (e?.Animation != null) parts.Add((e.Animation, e.StartTime, e.EndTime, e.Rate));
                    else return null;
            parts = parts.Where(x => x.A?.BoneIds?.data_items != null && x.A.Sequences?.data_items != null && x.A.Frames >= 1).ToList();
            if (parts.Count == 0) return null;
            var cd = new ClipData { Parts = parts.Count };
            cd.DurS = parts.Max(PedExport.ComputeClipSpan);
            // One sample per 1/fps second, including both ends; for example, DurS 2.0 at 30 fps
            // gives 61 frames.
            cd.Frames = Math.Max(1, (int)Math.Round(cd.DurS * fps) + 1);
            int partIndex = 0;
            foreach (var (a, start, end0, rate0) in parts)
            {
                float rate = rate0 > 0 ? rate0 : 1f;
                float end = end0 > start ? end0 : start + a.Duration;
                var ids = a.BoneIds.data_items;
                // The ??= sets TrackFilter to IsMatchedTrack the first time a part is logged.
                if (log) PedExport.Log($"CLIP part {partIndex++}: anim frames={a.Frames} dur={a.Duration:0.###}s start={start:0.###} end={end:0.###} rate={rate} tracks={ids.Length} matchedTR={ids.Count(TrackFilter ??= IsMatchedTrack)}");
                for (int i = 0; i < ids.Length; i++)
                {
                    var track = ids[i];
                    // Only track 0 (translation) and track 1 (rotation) are sampled.
                    if (track.Track != 0 && track.Track != 1) continue;
                    if (!tagToIdx.TryGetValue(track.BoneId, out int bi)) { cd.Skipped++; continue; }
                    if (track.Track == 0)
                    {
                        // The first part that supplies a bone's translation keeps it, and later
                        // parts are skipped for that bone.
                        if (cd.TranslationTracks.ContainsKey(bi)) continue;
                        cd.TranslationTracks[bi] = new Vector3[cd.Frames];
                    }
                    else
                    {
                        if (cd.RotationTracks.ContainsKey(bi)) continue;
                        cd.RotationTracks[bi] = new Quaternion[cd.Frames];
                    }
                    cd.Used++;
                    for (int f = 0; f < cd.Frames; f++)
                    {
                        // Clip time stops at end, so the last pose holds for the rest of the
                        // frames; with fps 30, rate 1, start 0 and end 1, frame 45 gives 1.5 s,
                        // which is capped to 1.0.
                        float t = start + Math.Min(f / (float)fps * rate, end - start);
                        // Maps time to a fractional source frame; with Duration 1 and 31 frames, t
                        // = 0.5 gives 15.0, so i0 = 15 and al = 0.
                        float fr = a.Duration > 0 ? t / a.Duration * (a.Frames - 1) : 0f;
                        fr = Math.Clamp(fr, 0f, a.Frames - 1);
                        int i0 = (int)Math.Floor(fr);
                        float al = fr - i0;
                        // Asks for blending only when a next frame exists and the fraction is not
                        // negligible.
                        bool lp = i0 < a.Frames - 1 && al > 1e-5f;
                        var p = new Animation.FramePosition { Frame0 = i0, Frame1 = Math.Min(i0 + 1, a.Frames - 1), Alpha0 = 1 - al, Alpha1 = al };
                        if (track.Track == 0)
                        {
                            var v = a.EvaluateVector4(p, i, lp);
                            cd.TranslationTracks[bi][f] = PedExport.ToYUpVector(new BV3(v.X, v.Y, v.Z));
                        }
                        else
                        {
                            var q = PedExport.ToYUpQuaternion(a.EvaluateQuaternion(p, i, lp));
                            if (float.IsNaN(q.X) || float.IsNaN(q.W)) throw new Exception("clip decoded to NaN");
                            // q and -q are the same rotation, and flipping q toward the previous
                            // sample lets LINEAR interpolation take the short arc.
                            if (f > 0 && Quaternion.Dot(q, cd.RotationTracks[bi][f - 1]) < 0) q = Quaternion.Negate(q);
                            cd.RotationTracks[bi][f] = q;
                        }
                    }
                }
            }
            if (log) PedExport.Log($"CLIP {parts.Count} part(s) durationS={cd.DurS:0.###} frames={cd.Frames} tracks used={cd.Used} (trans={cd.TranslationTracks.Count} rot={cd.RotationTracks.Count}) unmatched={cd.Skipped}");
            return cd;
        }

        /// <summary>
        /// Default track filter that counts a track only if its bone tag is in the skeleton and it
        /// is a translation or rotation track.
        /// </summary>
        public bool IsMatchedTrack(AnimationBoneId b) => tagToIdx.ContainsKey(b.BoneId) && (b.Track == 0 || b.Track == 1);

        /// <summary>
        /// GripInv * hand world gives the gun's world transform; the muzzle point is moved by it,
        /// and the gun's +X axis, normalized, is the forward direction.
        /// </summary>
        public (Vector3 pos, Vector3 fwd) GunMuzzleRay(Matrix4x4[] w)
        {
            var m = gun.GripInv * w[handIdx];
            return (Vector3.Transform(gun.Muzzle, m), Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitX, m)));
        }
        /// <summary>
        /// VEC4 outputs (rotations) use four floats per key and other types use three.
        /// ExtendHoldTail can change a through ref before the accessor is written with a.keys, and
        /// the channel uses the index of the sampler just added.
        /// </summary>
        public void AddGltfChannel(float[] arr, string type, int node, string path, ref AnimationTrackState a)
        {
            int sz = type == "VEC4" ? 4 : 3;
            a.samplers.Add(new JsonObject { ["input"] = a.TimeAccessor, ["output"] = Gltf.AccFloat(PedExport.ExtendHoldTail(arr, sz, ref a), type, a.keys, false), ["interpolation"] = "LINEAR" });
            a.channels.Add(new JsonObject { ["sampler"] = a.samplers.Count - 1, ["target"] = new JsonObject { ["node"] = node, ["path"] = path } });
        }

        /// <summary>
        /// The same vertical offset that ComputeFrameMatrices puts on the root, as an x, y, z
        /// triple.
        /// </summary>
        public IEnumerable<float> TranslationOffsets(float o) => new[] { 0f, lift + o, 0f };
        public JsonArray ToJsonVector(Vector3 v) => Gltf.Arr(R4(v.X), R4(v.Y), R4(v.Z));
    }

    sealed class DrawableContext
    {
        public Bone[] Bones;
        public PedBuildContext Owner;

    }

    sealed class BoneIndexMapper
    {
        public ushort[] ids;
        public DrawableContext Skeleton;

        /// <summary>
        /// When ids is null or matches the bone count, bi is used directly; otherwise it goes
        /// through ids, and indices out of range fall back to 0. For example, ids {5, 2} and bi = 1
        /// give bone 2, whose Tag is looked up in tagToIdx, with 0 when the tag is unknown.
        /// </summary>
        public int MapBoneIndex(int bi)
        {
            int s = ids == null || ids.Length == Skeleton.Bones.Length ? bi : bi >= ids.Length ? 0 : ids[bi];
            if (s >= Skeleton.Bones.Length) s = 0;
            return Skeleton.Owner.tagToIdx.TryGetValue(Skeleton.Bones[s].Tag, out int mapped) ? mapped : 0;
        }
    }
}

/*
 * Builds a skinned ped export from the game archive index: it loads the skeleton and variation-000
 * drawables, reads their geometry, lifts it so the feet touch y=0 and measures the head from
 * vertices weighted to the head bone. A PedBuildContext carries this state (bones, tag map, bind
 * transforms, lift, inverse binds, head centre, later the gun and glTF builder) into its pose
 * helpers, so those fields must be set before the helpers run. "scan" and "scan-aim" then rank
 * matching clips into JSON, "shooter" writes a pistol-aiming ped turned toward the victim's head,
 * and any other mode writes the victim with the first accepted fall clip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CodeWalker.GameFiles;
using D3D = SharpDX;

internal static partial class PedExport
{
    // Loads the ped model (primary, else fallback), assembles its variation-000
    // drawables on the skeleton and, depending on the mode, writes a clip scan,
    // an aim-clip scan, the shooter scene or the victim ped.glb.
    private static (bool, bool, string) ExportPed(Index idx, string dir, string cacheKey, string mode = "victim")
    {
        // All shared state lives in ctx; later steps such as ComputeWorldMatrices,
        // ComputeFrameMatrices and ComputeHeadCenter are called on it, so its fields are filled in
        // the order below before those calls.
        var ctx = new PedBuildContext();
        bool scanMode = mode == "scan";
        string model = null;
        RpfFileEntry yftEntry = null;
        // The primary name is tried first; a missing yft is logged and the fallback is tried, and
        // the first hit fixes model for every later lookup (ymt, ydd, ytd, folder).
        foreach (string name in new[] { PED_PRIMARY, PED_FALLBACK })
        {
            yftEntry = idx.Find(name + ".yft");
            if (yftEntry != null)
            {
                model = name;
                break;
            }
            Log("PED " + name + ".yft not found");
        }
        // Reached only when neither name resolves, so model is non-null from here on.
        if (model == null)
            throw new Fail("ped_export_failed", "ped model not found in your GTA V: a_m_y_business_01.yft (and fallback a_m_y_genstreet_01.yft)");
        Log("PED " + model + " yft=" + yftEntry.Path);

        // The skeleton comes from the fragment's drawable in the yft; each null step in that chain
        // ends in the Fail below rather than an exception.
        Skeleton skeleton = Load<YftFile>(yftEntry).Fragment?.Drawable?.Skeleton;
        if (skeleton?.Bones?.Items == null)
            throw new Fail("ped_export_failed", "no skeleton in " + model + ".yft");
        ctx.bones = skeleton.Bones.Items;
        ctx.BoneCount = ctx.bones.Length;
        // Maps each bone tag to its index in ctx.bones; if two bones shared a tag, the later index
        // would win.
        ctx.tagToIdx = new Dictionary<ushort, int>();
        for (int i = 0; i < ctx.BoneCount; i++)
            ctx.tagToIdx[ctx.bones[i].Tag] = i;
        // The head is found by tag first and by case-insensitive name only if no bone has that
        // tag; without either the export stops.
        ctx.headIdx = Array.FindIndex(ctx.bones, b => b.Tag == HEAD_TAG);
        if (ctx.headIdx < 0)
            ctx.headIdx = Array.FindIndex(ctx.bones, b => string.Equals(b.Name, HEAD_BONE, StringComparison.OrdinalIgnoreCase));
        if (ctx.headIdx < 0)
            throw new Fail("ped_export_failed", $"head bone {HEAD_BONE} (tag 31086) not found in {model}.yft");
        Log($"SKEL bones={ctx.BoneCount} head={ctx.bones[ctx.headIdx].Name} tag={ctx.bones[ctx.headIdx].Tag} index={ctx.headIdx}");

        RpfFileEntry ymtEntry = idx.Find(model + ".ymt");
        RpfFileEntry yddEntry = idx.Find(model + ".ydd");
        RpfFileEntry ytdEntry = idx.Find(model + ".ytd");
        PedFile ymt = null;
        // A ymt that exists but fails to load only logs a warning and leaves ymt null, which sends
        // the component loop down the name-probing branch instead.
        try
        {
            if (ymtEntry != null)
                ymt = Load<PedFile>(ymtEntry);
        }
        catch (Exception e)
        {
            Log("WARN ymt: " + One(e.Message));
        }
        // The ydd and ytd loads are outside any try, so a load exception here leaves ExportPed; a
        // missing file just leaves the dictionary null.
        ctx.DrawableDict = yddEntry != null ? Load<YddFile>(yddEntry) : null;
        ctx.TextureDict = ytdEntry != null ? Load<YtdFile>(ytdEntry) : null;
        RpfDirectoryEntry folder = idx.Dir(model);
        // Every file of the model's folder is keyed by JenkHash of its lower-case short name; a
        // second file with the same short name replaces the first.
        ctx.folderFiles = new Dictionary<uint, RpfFileEntry>();
        if (folder != null)
        {
            foreach (RpfFileEntry file in folder.Files)
                ctx.folderFiles[JenkHash.GenHash(file.GetShortNameLower())] = file;
        }
        Log($"FILES ymt={ymtEntry?.Path ?? "-"} ydd={yddEntry?.Path ?? "-"} ytd={ytdEntry?.Path ?? "-"} folder={(folder != null ? folder.Path + " (" + folder.Files.Count + " files)" : "-")}");

        // Variation 000 of every component: from the ymt, or by name when there is none.
        var components = new List<(int Comp, string Name, string Tex, Drawable Drawable)>();
        for (int i = 0; i < CompNames.Length; i++)
        {
            string drawableName = null;
            string textureName = null;
            // With a ymt, the component's first drawable entry decides the drawable name; a
            // component with no entries gets no drawable and no name probing.
            MCPVComponentData compData = ymt?.VariationInfo?.GetComponentData(i);
            MCPVDrawblData drawData = (compData?.DrawblData3?.Length ?? 0) > 0 ? compData.DrawblData3[0] : null;
            if (drawData != null)
            {
                drawableName = drawData.GetDrawableName(0);
                // A texture name is taken only when that drawable entry lists texture data;
                // otherwise comp.Tex stays null and the material is written without an image.
                textureName = (drawData.TexData?.Length ?? 0) > 0 ? drawData.GetTextureName(0) : null;
            }
            else if (ymt == null)
            {
                // Without a ymt the suffixes are probed in this order and the first name
                // FindDrawable resolves is used, so a _000_u drawable wins over _000_r and _000_m.
                foreach (string suffix in new[] { "_000_u", "_000_r", "_000_m" })
                {
                    if (ctx.FindDrawable(CompNames[i] + suffix) != null)
                    {
                        drawableName = CompNames[i] + suffix;
                        break;
                    }
                }
                // The texture is the first one in the ytd whose lower-cased name starts with the
                // component name plus "_diff_000_a"; with no ytd the component has no texture
                // name.
                if (drawableName != null && ctx.TextureDict?.TextureDict?.Textures?.data_items != null)
                {
                    textureName = ctx.TextureDict.TextureDict.Textures.data_items
                        .FirstOrDefault(x => x.Name != null && x.Name.ToLowerInvariant().StartsWith(CompNames[i] + "_diff_000_a"))?.Name;
                }
            }
            // A name that does not resolve to a drawable only logs a warning, so one broken
            // component does not stop the export.
            if (drawableName != null)
            {
                Drawable drawable = ctx.FindDrawable(drawableName);
                if (drawable == null)
                    Log($"WARN component {CompNames[i]}: drawable {drawableName} not found");
                else
                    components.Add((i, drawableName, textureName, drawable));
            }
        }
        // The export needs at least one resolved component, and component index 0 must be among
        // them.
        if (components.Count == 0)
            throw new Fail("ped_export_failed", $"no variation-000 drawables found for {model} (ymt={ymtEntry != null}, ydd={yddEntry != null})");
        if (!components.Any(c => c.Comp == 0))
            throw new Fail("ped_export_failed", "head_000 drawable not found for " + model);

        ctx.prims = new List<Prim>();
        var materials = new List<(string name, byte[] png, bool alpha)>();
        int clothVerts = 0;
        var compLines = new List<string>();
        // Skinned geometry below is given this bone as its fallback; with no SKEL_Spine3 the
        // fallback becomes bone 0.
        int spine3 = Array.FindIndex(ctx.bones, b => b.Name == "SKEL_Spine3");
        if (spine3 < 0)
            spine3 = 0;
        foreach (var comp in components)
        {
            // A fresh DrawableContext per component, owned by ctx, holds that component's own bone
            // array for the index mapping below.
            var dc = new DrawableContext { Owner = ctx };
            // TexPng also returns a description of the texture or of why no PNG came out, which
            // goes into the component log line.
            byte[] png = TexPng(dc.Owner.FindTexture(comp.Tex), out string texInfo);
            compLines.Add($"{CompNames[comp.Comp]}: {comp.Name} tex={comp.Tex ?? "-"} {(png != null ? texInfo + " png=" + png.Length : "(no texture" + (texInfo != null ? ": " + texInfo : "") + ")")}");
            // The alpha flag is read in the same iteration as this component's TexPng call, and
            // only a hair material with a PNG can be marked alpha.
            bool alphaHair = png != null && CompNames[comp.Comp] == "hair" && Png.LastHadAlpha;
            // matIndex is the list length before Add, so it is the index of the material added
            // next; every component gets one material, even without a PNG, and its prims store
            // that index.
            int matIndex = materials.Count;
            materials.Add((CompNames[comp.Comp], png, alphaHair));
            // Index mapping uses the drawable's own skeleton when it has one, otherwise the ped
            // skeleton.
            dc.Bones = comp.Drawable.Skeleton?.Bones?.Items ?? dc.Owner.bones;
            // Only the high-detail models are read; AllModels is the fallback when no High set
            // exists, and a component with neither adds no geometry.
            DrawableModel[] models = comp.Drawable.DrawableModels?.High ?? comp.Drawable.AllModels;
            if (models == null)
                continue;
            foreach (DrawableModel dm in models)
            {
                if (dm?.Geometries == null)
                    continue;
                bool skinned = dm.HasSkin != 0;
                // An out-of-range model bone index falls back to 0 before the lookup, so dc.Bones
                // is never indexed past its end.
                int boneIndex = dm.BoneIndex >= dc.Bones.Length ? 0 : dm.BoneIndex;
                // The rigid bone goes through the tag, not the index, because dc.Bones may be the
                // drawable's own array; a tag unknown to the ped skeleton binds to bone 0.
                int rigidBone = dc.Owner.tagToIdx.TryGetValue(dc.Bones[boneIndex].Tag, out int mapped) ? mapped : 0;
                foreach (DrawableGeometry geom in dm.Geometries)
                {
                    // Each geometry carries its own BoneIds list, so each gets its own mapper.
                    var mapper = new BoneIndexMapper { Skeleton = dc, ids = geom.BoneIds };
                    Func<int, int> map = mapper.MapBoneIndex;
                    // Skinned models pass the mapper and spine3 as fallback bone; rigid models
                    // pass no mapper and bind everything to rigidBone. clothVerts accumulates
                    // across all calls and is reported after the loop.
                    Prim prim = ReadGeom(geom, skinned ? map : null, skinned ? spine3 : rigidBone, null, ref clothVerts);
                    if (prim != null)
                    {
                        // Prims returning null are dropped; kept prims are tagged with their
                        // material and component name.
                        prim.Mat = matIndex;
                        prim.Comp = CompNames[comp.Comp];
                        ctx.prims.Add(prim);
                    }
                }
            }
        }
        // Component lines are collected inside the loop and logged together here.
        foreach (string line in compLines)
            Log("COMP " + line);
        if (clothVerts > 0)
            Log($"WARN {clothVerts} cloth-simulated vertices bound rigidly to SKEL_Spine3");
        // Components can resolve yet yield no prims, for example when every geometry returns null.
        if (ctx.prims.Count == 0)
            throw new Fail("ped_export_failed", model + ": drawables have no readable geometry");
        FixWinding(ctx.prims);

        // Bind-pose local transforms for every bone are converted to the Y-up frame once; the clip
        // code and both glTF writers reuse these arrays.
        ctx.LocalTranslations = new Vector3[ctx.BoneCount];
        ctx.LocalRotations = new Quaternion[ctx.BoneCount];
        ctx.LocalScales = new Vector3[ctx.BoneCount];
        for (int i = 0; i < ctx.BoneCount; i++)
        {
            ctx.LocalTranslations[i] = ToYUpVector(ctx.bones[i].Translation);
            ctx.LocalRotations[i] = ToYUpQuaternion(ctx.bones[i].Rotation);
            ctx.LocalScales[i] = SafeScale(ctx.bones[i].Scale);
        }

        // Feet on the ground: lift everything so the lowest vertex sits at y=0.
        float minY = ctx.prims.SelectMany(p => p.Positions).Min(p => p.Y);
        // Example: a lowest vertex at y=-0.98 gives lift 0.98, so every position moves up by 0.98
        // and that vertex ends at y=0.
        ctx.lift = -minY;
        foreach (Prim prim in ctx.prims)
        {
            for (int i = 0; i < prim.Positions.Count; i++)
                prim.Positions[i] += new Vector3(0f, ctx.lift, 0f);
        }
        // rootM holds the same lift as a matrix; bindWorld is computed right after it, so the bone
        // world matrices are taken after the lift is set.
        ctx.rootM = Matrix4x4.CreateTranslation(0f, ctx.lift, 0f);
        Matrix4x4[] bindWorld = ctx.ComputeWorldMatrices(ctx.LocalTranslations, ctx.LocalRotations, ctx.LocalScales, null);

        // The joint check only logs; any exception in it is caught and logged, and the export goes
        // on.
        try
        {
            if (skeleton.TransformationsInverted != null)
            {
                float maxDist = 0f;
                // The loop stops at the shorter of the bone list and the inverted-transform list,
                // so a mismatch in their lengths cannot index past either.
                for (int i = 0; i < Math.Min(ctx.BoneCount, skeleton.TransformationsInverted.Length); i++)
                {
                    D3D.Matrix m = skeleton.TransformationsInverted[i];
                    // The file matrix's fourth column is forced to 0,0,0,1 before inversion; the
                    // inverse's translation is then the joint position, given the same Y-up
                    // conversion and lift as the mesh.
                    D3D.Matrix bind = D3D.Matrix.Invert(new D3D.Matrix(m.M11, m.M12, m.M13, 0f, m.M21, m.M22, m.M23, 0f, m.M31, m.M32, m.M33, 0f, m.M41, m.M42, m.M43, 1f));
                    Vector3 joint = ToYUpVector(bind.TranslationVector) + new Vector3(0f, ctx.lift, 0f);
                    // The log reports the largest gap in millimetres, for example 0.0012 m shows
                    // as 1.2 mm.
                    maxDist = Math.Max(maxDist, Vector3.Distance(joint, bindWorld[i].Translation));
                }
                Log($"BIND check: max joint distance vs file inverse-bind = {maxDist * 1000f:0.0} mm");
            }
        }
        catch (Exception e)
        {
            Log("BIND check skipped: " + One(e.Message));
        }

        // Positions are already lifted, so the highest vertex is the ped's height above its feet.
        float pedHeight = ctx.prims.SelectMany(p => p.Positions).Max(p => p.Y);
        Vector3 headBindPos = bindWorld[ctx.headIdx].Translation;
        var headVerts = new List<Vector3>();
        foreach (Prim prim in ctx.prims)
        {
            for (int v = 0; v < prim.Positions.Count; v++)
            {
                // The dominant influence is the largest of the four weights; because the
                // comparison is strict, a tie keeps the lower slot.
                int top = 0;
                for (int k = 1; k < 4; k++)
                {
                    if (prim.JointWeights[v][k] > prim.JointWeights[v][top])
                        top = k;
                }
                // A vertex counts as head only if its dominant weight is positive and that slot
                // points at the head bone.
                if (prim.JointWeights[v][top] > 0f && prim.JointIndices[v][top] == ctx.headIdx)
                    headVerts.Add(prim.Positions[v]);
            }
        }
        // Fewer than 10 such vertices counts as no head mesh.
        if (headVerts.Count < 10)
            throw new Fail("ped_export_failed", model + ": no head mesh weighted to SKEL_Head");
        // The head size comes from an axis-aligned box; for y from 1.55 to 1.80 the height is 0.25
        // and the centre y is 1.675. The centre is the box midpoint, not the vertex average.
        var headMin = new Vector3(headVerts.Min(v => v.X), headVerts.Min(v => v.Y), headVerts.Min(v => v.Z));
        var headMax = new Vector3(headVerts.Max(v => v.X), headVerts.Max(v => v.Y), headVerts.Max(v => v.Z));
        float headHeight = headMax.Y - headMin.Y;
        float headTop = headMax.Y;
        ctx.headCenterBind = (headMin + headMax) / 2f;
        Log($"HEAD mesh verts={headVerts.Count} span y {headMin.Y:0.000}..{headMax.Y:0.000} headHeightM={headHeight:0.000} headTopM={headTop:0.000} headCenterM=({ctx.headCenterBind.X:0.000},{ctx.headCenterBind.Y:0.000},{ctx.headCenterBind.Z:0.000}) bone y={headBindPos.Y:0.000}");

        // Inverse bind matrices are kept on ctx; the pelvis-facing math below multiplies them with
        // posed world matrices.
        ctx.invBind = new Matrix4x4[ctx.BoneCount];
        for (int i = 0; i < ctx.BoneCount; i++)
            Matrix4x4.Invert(bindWorld[i], out ctx.invBind[i]);
        // A missing SKEL_Pelvis falls back to bone 0 for drift and facing.
        int pelvis = Array.FindIndex(ctx.bones, b => b.Name == "SKEL_Pelvis");
        if (pelvis < 0)
            pelvis = 0;

        if (scanMode)
        {
            string[] keywords = { "fall", "death", "dying", "die", "dead", "collapse", "shot", "hit_react" };
            // Candidate dictionaries are index keys ending in ".ycd" that contain any keyword as a
            // substring; the first RpfFileEntry stored under each key is used, and the list is
            // sorted by lower-case name.
            List<RpfFileEntry> dicts = idx.Files
                .Where(kv => kv.Key.EndsWith(".ycd") && keywords.Any(k => kv.Key.Contains(k)))
                .Select(kv => kv.Value.OfType<RpfFileEntry>().First())
                .OrderBy(e => e.NameLower)
                .ToList();
            Log($"SCAN dicts matching [{string.Join(",", keywords)}]: {dicts.Count}");
            var results = new List<JsonObject>();
            int clipCount = 0;
            int errors = 0;
            foreach (RpfFileEntry dictEntry in dicts)
            {
                YcdFile ycd;
                try
                {
                    // A dictionary that fails to load is counted, logged and skipped.
                    ycd = Load<YcdFile>(dictEntry);
                }
                catch (Exception e)
                {
                    errors++;
                    Log("  skip " + dictEntry.NameLower + ": " + One(e.Message));
                    continue;
                }
                if (ycd.ClipMap == null)
                    continue;
                foreach (ClipMapEntry entry in ycd.ClipMap.Values)
                {
                    if (entry?.Clip == null)
                        continue;
                    clipCount++;
                    string dictName = dictEntry.GetShortNameLower();
                    string clipName = entry.Clip.ShortName ?? "?";
                    try
                    {
                        // Clips are sampled at 10 frames per second for scoring; clips with fewer
                        // than 20 rotation tracks are skipped without counting as errors.
                        ClipData clip = ctx.BuildClipData(entry, 10, false);
                        if (clip == null || clip.RotationTracks.Count < 20)
                            continue;
                        // Per frame, the head-centre height and pelvis position are taken with
                        // ground offset 0, so heights are relative to the bind-pose ground.
                        var headY = new float[clip.Frames];
                        var pelvisPos = new Vector3[clip.Frames];
                        for (int f = 0; f < clip.Frames; f++)
                        {
                            Matrix4x4[] world = ctx.ComputeFrameMatrices(clip, f, 0f);
                            headY[f] = ctx.ComputeHeadCenter(world).Y;
                            pelvisPos[f] = world[pelvis].Translation;
                        }
                        float head0 = headY[0];
                        float headEnd = headY[clip.Frames - 1];
                        // rise is the largest upward head move after any earlier low point.
                        // Example: heads 1.6, 0.5, 0.9, 0.3 give low 0.5 then a rise of 0.4, and
                        // the later 0.3 does not lower it.
                        float rise = 0f;
                        float low = head0;
                        for (int f = 1; f < clip.Frames; f++)
                        {
                            low = Math.Min(low, headY[f]);
                            rise = Math.Max(rise, headY[f] - low);
                        }
                        // Drift is the horizontal (X/Z) distance the pelvis moved from the first
                        // to the last frame.
                        float drift = new Vector2(pelvisPos[clip.Frames - 1].X - pelvisPos[0].X, pelvisPos[clip.Frames - 1].Z - pelvisPos[0].Z).Length();
                        float minY0 = ctx.LowestSkinnedY(ctx.ComputeFrameMatrices(clip, 0, 0f));
                        float minYEnd = ctx.LowestSkinnedY(ctx.ComputeFrameMatrices(clip, clip.Frames - 1, 0f));
                        // A pass needs 0.8 to 3 s of clip, a head above 1.4 m at the start and
                        // below 0.4 m at the end.
                        bool pass = clip.DurS >= 0.8f && clip.DurS <= 3f && head0 > 1.4f && headEnd < 0.4f;
                        // Example: a passing 1.5 s clip with 0.5 m drift, 100 rotation tracks
                        // (capped at 80, giving +10), no rise, minY0 0.02 and minYEnd 0 scores 100
                        // + 10 - 0.4 = 109.6.
                        float score = (pass ? 100 : 0) - Math.Abs(clip.DurS - 1.5f) * 10f - Math.Max(0f, drift - 1f) * 10f
                            + Math.Min(clip.RotationTracks.Count, 80) / 8f - rise * 20f - Math.Abs(minY0) * 20f - Math.Max(0f, -minYEnd) * 10f;
                        results.Add(new JsonObject
                        {
                            ["dict"] = dictName,
                            ["clip"] = clipName,
                            ["pass"] = pass,
                            ["score"] = R4(score),
                            ["durationS"] = R4(clip.DurS),
                            ["head0"] = R4(head0),
                            ["headEnd"] = R4(headEnd),
                            ["rise"] = R4(rise),
                            ["pelvisDriftM"] = R4(drift),
                            ["minY0"] = R4(minY0),
                            ["minYEnd"] = R4(minYEnd),
                            ["rotTracks"] = clip.RotationTracks.Count,
                            ["parts"] = clip.Parts,
                            ["path"] = dictEntry.Path,
                        });
                    }
                    catch (Exception e)
                    {
                        // Load failures and clip failures share the counter; clip failures are
                        // logged only while it stays below 20, but all are counted.
                        errors++;
                        if (errors < 20)
                            Log($"  clip {dictName}/{clipName} failed: {One(e.Message)}");
                    }
                }
            }
            // Scores are read back out of the JSON rows for sorting, best first.
            results = results.OrderByDescending(r => (float)r["score"]).ToList();
            Log($"SCAN clips={clipCount} evaluated={results.Count} pass={results.Count(r => (bool)r["pass"])} errors={errors}");
            foreach (JsonObject row in results.Take(40))
                Log($"  {((bool)row["pass"] ? "PASS" : "    ")} {(float)row["score"],7:0.0} {row["dict"]}/{row["clip"]} dur={row["durationS"]} head0={row["head0"]} headEnd={row["headEnd"]} rise={row["rise"]} drift={row["pelvisDriftM"]} minY0={row["minY0"]} minYEnd={row["minYEnd"]} rot={row["rotTracks"]}");
            // Every evaluated clip is written, not only the 40 logged, as an indented JSON array.
            AtomicWrite(Path.Combine(dir, "clip-scan.json"),
                Encoding.UTF8.GetBytes(new JsonArray(results.Select(r => (JsonNode)r).ToArray()).ToJsonString(new JsonSerializerOptions { WriteIndented = true })));
            // Scan mode ends here without writing any glb.
            return (true, true, "scan done");
        }

        // PH_R_Hand is preferred; SKEL_R_Hand is searched only when it is absent. handName and
        // handTag switch with the second search even if it also fails, leaving handIdx at -1.
        ctx.handIdx = Array.FindIndex(ctx.bones, b => b.Tag == PH_R_HAND_TAG);
        string handName = "PH_R_Hand";
        ushort handTag = PH_R_HAND_TAG;
        if (ctx.handIdx < 0)
        {
            ctx.handIdx = Array.FindIndex(ctx.bones, b => b.Tag == SKEL_R_HAND_TAG);
            handName = "SKEL_R_Hand";
            handTag = SKEL_R_HAND_TAG;
        }
        int leftHand = Array.FindIndex(ctx.bones, b => b.Name == "SKEL_L_Hand");
        int leftThigh = Array.FindIndex(ctx.bones, b => b.Name == "SKEL_L_Thigh");

        static float Deg(float rad) => rad * 180f / MathF.PI;

        if (mode == "scan-aim" || mode == "shooter")
        {
            // Only the aim scan and shooter need the hand; the victim path continues without one.
            if (ctx.handIdx < 0)
                throw new Fail("shooter_export_failed", $"{model}: neither PH_R_Hand (28422) nor SKEL_R_Hand (57005) found");
            // When the found bone has a name, that name replaces the default label; a nameless
            // bone keeps the label.
            if (handName != (ctx.bones[ctx.handIdx].Name ?? handName))
                handName = ctx.bones[ctx.handIdx].Name;
        }
        ctx.gun = null;

        if (mode == "scan-aim")
        {
            try
            {
                // The pistol must be loaded before the scan because every frame below asks ctx for
                // the muzzle ray. A loader Fail is rethrown under the shooter error code with its
                // message kept.
                ctx.gun = LoadPistol(idx, PISTOL);
            }
            catch (Fail e)
            {
                throw new Fail("shooter_export_failed", e.Message);
            }
            string[] aimKeywords = { "pistol", "aim" };
            // Same key filter as the fall scan, plus exclusion of any key containing
            // "first_person" or "@fp".
            List<RpfFileEntry> aimDicts = idx.Files
                .Where(kv => kv.Key.EndsWith(".ycd") && aimKeywords.Any(k => kv.Key.Contains(k)) && !kv.Key.Contains("first_person") && !kv.Key.Contains("@fp"))
                .Select(kv => kv.Value.OfType<RpfFileEntry>().First())
                .OrderBy(e => e.NameLower)
                .ToList();
            Log($"SCAN-AIM hand={handName}({handTag}) dicts matching [{string.Join(",", aimKeywords)}] (no first_person): {aimDicts.Count}");
            var aimResults = new List<JsonObject>();
            int aimClips = 0;
            int aimErrors = 0;
            foreach (RpfFileEntry dictEntry in aimDicts)
            {
                YcdFile ycd;
                try
                {
                    ycd = Load<YcdFile>(dictEntry);
                }
                catch (Exception e)
                {
                    aimErrors++;
                    Log("  skip " + dictEntry.NameLower + ": " + One(e.Message));
                    continue;
                }
                if (ycd.ClipMap == null)
                    continue;
                foreach (ClipMapEntry entry in ycd.ClipMap.Values)
                {
                    if (entry?.Clip == null)
                        continue;
                    aimClips++;
                    string dictName = dictEntry.GetShortNameLower();
                    string clipName = entry.Clip.ShortName ?? "?";
                    try
                    {
                        ClipData clip = ctx.BuildClipData(entry, 10, false);
                        // Aim clips need at least 15 rotation tracks, fewer than the fall scan's
                        // 20.
                        if (clip == null || clip.RotationTracks.Count < 15)
                            continue;
                        int frames = clip.Frames;
                        float headLow = float.MaxValue;
                        float pitchSum = 0f, muzzleYSum = 0f, reachSum = 0f, lHandSum = 0f;
                        float muzzleMove = 0f, dirJitter = 0f, yawRel = 0f;
                        Vector3 muzzle0 = default, dir0 = default, pelvis0 = default, pelvisEnd = default;
                        for (int f = 0; f < frames; f++)
                        {
                            Matrix4x4[] world = ctx.ComputeFrameMatrices(clip, f, 0f);
                            Vector3 head = ctx.ComputeHeadCenter(world);
                            headLow = Math.Min(headLow, head.Y);
                            (Vector3 muzzle, Vector3 barrelDir) = ctx.GunMuzzleRay(world);
                            // Frame 0 sets the references for muzzle travel, barrel jitter, pelvis
                            // drift and the aim yaw relative to the pelvis.
                            if (f == 0)
                            {
                                muzzle0 = muzzle;
                                dir0 = barrelDir;
                                pelvis0 = world[pelvis].Translation;
                                // invBind times world is the pelvis's change from bind to this
                                // frame; carrying +Z through it gives the bind forward direction
                                // as it now points.
                                Vector3 pelvisFwd = Vector3.TransformNormal(Vector3.UnitZ, ctx.invBind[pelvis] * world[pelvis]);
                                yawRel = Deg(MathF.Atan2(barrelDir.X, barrelDir.Z) - MathF.Atan2(pelvisFwd.X, pelvisFwd.Z));
                                // Wraps the heading difference into -180..180: 270 becomes (810 %
                                // 360) - 180 = -90, and -270 becomes (270 % 360) - 180 = 90.
                                yawRel = (yawRel + 540f) % 360f - 180f;
                            }
                            if (f == frames - 1)
                                pelvisEnd = world[pelvis].Translation;
                            // The clamp keeps Asin defined when rounding pushes the Y component
                            // slightly past ±1.
                            pitchSum += Deg(MathF.Asin(Math.Clamp(barrelDir.Y, -1f, 1f)));
                            muzzleYSum += muzzle.Y;
                            // Reach is the horizontal distance from the head centre to the muzzle,
                            // so height differences do not count.
                            reachSum += new Vector2(muzzle.X - head.X, muzzle.Z - head.Z).Length();
                            // The left-to-right hand distance is averaged over frames; under 0.15
                            // m counts as two-handed.
                            if (leftHand >= 0)
                                lHandSum += Vector3.Distance(world[leftHand].Translation, world[ctx.handIdx].Translation);
                            // Both are maxima against frame 0: the farthest the muzzle strays and
                            // the widest angle the barrel turns.
                            muzzleMove = Math.Max(muzzleMove, Vector3.Distance(muzzle, muzzle0));
                            dirJitter = Math.Max(dirJitter, Deg(MathF.Acos(Math.Clamp(Vector3.Dot(barrelDir, dir0), -1f, 1f))));
                        }
                        // Pitch, muzzle height, reach and hand distance are per-frame averages;
                        // the other measures are extremes or first-to-last values.
                        float pitch = pitchSum / frames;
                        float muzzleY = muzzleYSum / frames;
                        float reach = reachSum / frames;
                        float lHandDist = lHandSum / frames;
                        float drift = new Vector2(pelvisEnd.X - pelvis0.X, pelvisEnd.Z - pelvis0.Z).Length();
                        // Rotation tracks are keyed by skeleton bone index, so a left-thigh track
                        // marks a clip that drives the legs.
                        bool fullBody = leftThigh >= 0 && clip.RotationTracks.ContainsKey(leftThigh);
                        bool twoHanded = leftHand >= 0 && lHandDist < 0.15f;
                        // A pass needs a standing head, a near-level barrel, a muzzle between 1.2
                        // and 1.75 m, some reach, a steady aim and pelvis, and at most 10 s.
                        bool pass = headLow > 1.45f && Math.Abs(pitch) < 12f && muzzleY > 1.2f && muzzleY < 1.75f && reach > 0.3f
                            && dirJitter < 8f && muzzleMove < 0.1f && drift < 0.1f && clip.DurS <= 10f;
                        // Example: pass, pitch 3, jitter 2, muzzle move 0.02, muzzle y 1.45, reach
                        // 0.5, full body, two-handed, drift 0.02, yaw 20 gives
                        // 100-3-2-1+5+5+3-0.4-2 = 104.6.
                        float score = (pass ? 100 : 0) - Math.Abs(pitch) - dirJitter - muzzleMove * 50f - Math.Abs(muzzleY - 1.45f) * 20f
                            + Math.Min(reach, 0.6f) * 10f + (fullBody ? 5 : 0) + (twoHanded ? 3 : 0) - drift * 20f - Math.Abs(yawRel) / 10f;
                        aimResults.Add(new JsonObject
                        {
                            ["dict"] = dictName,
                            ["clip"] = clipName,
                            ["pass"] = pass,
                            ["score"] = R4(score),
                            ["durationS"] = R4(clip.DurS),
                            ["headMin"] = R4(headLow),
                            ["pitchDeg"] = R4(pitch),
                            ["muzzleY"] = R4(muzzleY),
                            ["reachM"] = R4(reach),
                            ["dirJitterDeg"] = R4(dirJitter),
                            ["muzzleMoveM"] = R4(muzzleMove),
                            ["pelvisDriftM"] = R4(drift),
                            ["aimYawVsPelvisDeg"] = R4(yawRel),
                            ["twoHanded"] = twoHanded,
                            ["lHandDistM"] = R4(lHandDist),
                            ["fullBody"] = fullBody,
                            ["rotTracks"] = clip.RotationTracks.Count,
                            ["path"] = dictEntry.Path,
                        });
                    }
                    catch (Exception e)
                    {
                        aimErrors++;
                        if (aimErrors < 20)
                            Log($"  clip {dictName}/{clipName} failed: {One(e.Message)}");
                    }
                }
            }
            aimResults = aimResults.OrderByDescending(r => (float)r["score"]).ToList();
            Log($"SCAN-AIM clips={aimClips} evaluated={aimResults.Count} pass={aimResults.Count(r => (bool)r["pass"])} errors={aimErrors}");
            foreach (JsonObject row in aimResults.Take(40))
                Log($"  {((bool)row["pass"] ? "PASS" : "    ")} {(float)row["score"],7:0.0} {row["dict"]}/{row["clip"]} dur={row["durationS"]} pitch={row["pitchDeg"]} muzzleY={row["muzzleY"]} reach={row["reachM"]} jit={row["dirJitterDeg"]} move={row["muzzleMoveM"]} drift={row["pelvisDriftM"]} yawRel={row["aimYawVsPelvisDeg"]} two={row["twoHanded"]} full={row["fullBody"]} headMin={row["headMin"]}");
            AtomicWrite(Path.Combine(dir, "aim-scan.json"),
                Encoding.UTF8.GetBytes(new JsonArray(aimResults.Select(r => (JsonNode)r).ToArray()).ToJsonString(new JsonSerializerOptions { WriteIndented = true })));
            // The aim scan returns here with the second flag false, unlike the fall scan.
            return (true, false, "scan-aim done");
        }

        if (mode == "shooter")
        {
            try
            {
                // The gun is loaded before any clip is tested, since the acceptance test reads the
                // muzzle ray.
                ctx.gun = LoadPistol(idx, PISTOL);
            }
            catch (Fail e)
            {
                throw new Fail("shooter_export_failed", e.Message);
            }
            ClipData aimClip = null;
            string aimName = null;
            var aimTried = new JsonArray();
            // Configured clips are tried in order; a rejection logs, records the reason and
            // continues, and the first accepted clip ends the loop.
            foreach ((string dictName, string clipName) in SHOOTER_CLIPS)
            {
                string label = dictName + "/" + clipName;
                try
                {
                    RpfFileEntry ycdEntry = idx.Find(dictName + ".ycd");
                    if (ycdEntry == null)
                        throw new Exception("clip dictionary " + dictName + ".ycd not found");
                    // Clip maps are keyed by the JenkHash of the clip name cast to MetaHash, so
                    // the name must hash exactly as stored.
                    if (!Load<YcdFile>(ycdEntry).ClipMap.TryGetValue((MetaHash)JenkHash.GenHash(clipName), out ClipMapEntry entry) || entry?.Clip == null)
                        throw new Exception("clip " + label + " not found");
                    ClipData clip = ctx.BuildClipData(entry, FPS, true);
                    if (clip == null || clip.Used == 0)
                        throw new Exception("clip has no usable tracks");
                    Matrix4x4[] world = ctx.ComputeFrameMatrices(clip, 0, 0f);
                    (Vector3 muzzle, Vector3 barrelDir) = ctx.GunMuzzleRay(world);
                    float headY = ctx.ComputeHeadCenter(world).Y;
                    float pitch = Deg(MathF.Asin(Math.Clamp(barrelDir.Y, -1f, 1f)));
                    // The negated comparisons also reject NaN, since every comparison with NaN is
                    // false; only frame 0 is tested because only frame 0 is exported.
                    if (!(headY > 1.45f) || !(Math.Abs(pitch) < 20f) || !(muzzle.Y > 1.1f))
                        throw new Exception($"not a standing pistol aim (head {headY:0.00} m, barrel pitch {pitch:0.0} deg, muzzle y {muzzle.Y:0.00} m)");
                    aimClip = clip;
                    aimName = label;
                    aimTried.Add(label + ": ok");
                    Log($"SHOOTER clip {label} from {ycdEntry.Path} head {headY:0.00} m pitch {pitch:0.0} deg");
                }
                catch (Exception e)
                {
                    aimTried.Add(label + ": " + One(e.Message));
                    Log("WARN shooter clip " + label + " rejected: " + One(e.Message));
                    continue;
                }
                // Reached only after an accepted clip, because the catch block continues past it.
                break;
            }
            if (aimClip == null)
                throw new Fail("shooter_export_failed", "no pistol aim clip decoded (" + (SHOOTER_CLIPS.Length == 0 ? "none configured" : string.Join("; ", aimTried.Select(x => (string)x))) + ")");

            // Static pose: frame 0 of the aim clip, grounded.
            Vector3[] poseT = (Vector3[])ctx.LocalTranslations.Clone();
            // Clones keep ctx's bind arrays unchanged for the bind matrices below; only bones with
            // a track get frame 0 values, the rest stay at bind.
            Quaternion[] poseR = (Quaternion[])ctx.LocalRotations.Clone();
            foreach (var posTrack in aimClip.TranslationTracks)
                poseT[posTrack.Key] = posTrack.Value[0];
            foreach (var rotTrack in aimClip.RotationTracks)
                poseR[rotTrack.Key] = rotTrack.Value[0];
            // Negating the lowest skinned y at frame 0 gives the shift that puts the pose's lowest
            // point on the ground.
            float groundOffset = -ctx.LowestSkinnedY(ctx.ComputeFrameMatrices(aimClip, 0, 0f));
            Matrix4x4[] poseWorld = ctx.ComputeWorldMatrices(poseT, poseR, ctx.LocalScales, Matrix4x4.CreateTranslation(0f, ctx.lift + groundOffset, 0f));
            // The pose's lowest point is logged so the grounding can be checked after the offset.
            float poseMinY = ctx.LowestSkinnedY(poseWorld);
            (Vector3 muzzleLocal, Vector3 dirLocal) = ctx.GunMuzzleRay(poseWorld);

            // Place the shooter on the victim's +Z axis and turn him about Y until the barrel points at the head.
            Vector3 target = ctx.headCenterBind;
            // The shooter stands SHOOTER_DIST_M along +Z from the victim; the loop below changes
            // only the yaw.
            var place = new Vector3(0f, 0f, SHOOTER_DIST_M);
            // Starting at π turns the shooter to face -Z, back toward the victim.
            float yaw = MathF.PI;
            Quaternion rot = Quaternion.Identity;
            Vector3 muzzleWorld = default;
            Vector3 aimDir = default;
            // The muzzle is off the Y axis, so turning moves it and changes the heading it needs;
            // repeating the update settles that loop.
            for (int it = 0; it < 30; it++)
            {
                rot = Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw);
                muzzleWorld = place + Vector3.Transform(muzzleLocal, rot);
                // Turning about +Y by yaw adds yaw to a direction's atan2(x, z) heading, so this
                // yaw makes the barrel heading equal the heading from the muzzle to the target.
                yaw = MathF.Atan2(target.X - muzzleWorld.X, target.Z - muzzleWorld.Z) - MathF.Atan2(dirLocal.X, dirLocal.Z);
            }
            // Folds the yaw into -π..π for the node and the logs.
            yaw = MathF.IEEERemainder(yaw, MathF.Tau);
            rot = Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw);
            muzzleWorld = place + Vector3.Transform(muzzleLocal, rot);
            aimDir = Vector3.Normalize(Vector3.Transform(dirLocal, rot));
            // Only yaw is solved, so leftover pitch error stays in aimErr and is reported apart in
            // pitchErr.
            Vector3 toTarget = Vector3.Normalize(target - muzzleWorld);
            float aimErr = Deg(MathF.Acos(Math.Clamp(Vector3.Dot(aimDir, toTarget), -1f, 1f)));
            float pitchErr = Deg(MathF.Asin(Math.Clamp(aimDir.Y, -1f, 1f)) - MathF.Asin(Math.Clamp(toTarget.Y, -1f, 1f)));
            float yawErr = Deg(MathF.Atan2(aimDir.X, aimDir.Z) - MathF.Atan2(toTarget.X, toTarget.Z));
            // Same wrap as in the aim scan, into -180..180 degrees.
            yawErr = (yawErr + 540f) % 360f - 180f;
            // The shooter's own head centre in world space, for the JSON.
            Vector3 headWorld = place + Vector3.Transform(ctx.ComputeHeadCenter(poseWorld), rot);
            Log($"SHOOTER pose {aimName} frame 0 groundOffset={groundOffset:0.000} minY={poseMinY:0.0000} hand={handName}({handTag}) muzzleLocal=({muzzleLocal.X:0.000},{muzzleLocal.Y:0.000},{muzzleLocal.Z:0.000}) yaw={Deg(yaw):0.00} deg muzzleWorld=({muzzleWorld.X:0.000},{muzzleWorld.Y:0.000},{muzzleWorld.Z:0.000}) aimDir=({aimDir.X:0.0000},{aimDir.Y:0.0000},{aimDir.Z:0.0000}) aimErr={aimErr:0.00} pitchErr={pitchErr:0.00} yawErr={yawErr:0.000}");

            var sg = new GlbBuilder();
            // SV3 builds a three-value array through the same builder as the scene, from R4 of
            // each component.
            JsonArray SV3(Vector3 v) => sg.Arr(new[] { R4(v.X), R4(v.Y), R4(v.Z) });

            // pedMats maps the local material list onto this builder's material indices; prim.Mat
            // indexes this list.
            var pedMats = new List<int>();
            foreach (var mat in materials)
                pedMats.Add(sg.Material(mat.name, mat.png, mat.alpha));
            var gunMats = new List<int>();
            foreach (var gm in ctx.gun.Mats)
                gunMats.Add(sg.Material(gm.Item1, gm.Item2, false));

            JsonArray sNodes = sg.Nodes;
            // Node order: ped mesh, ShooterPlacement, ModMakerRoot, one node per bone, gun,
            // muzzle. The mesh node sits at the scene root because glTF places skinned vertices
            // from the joint nodes, and these sit under ShooterPlacement.
            int meshNode = sNodes.Count;
            sNodes.Add(new JsonObject { ["name"] = model });
            int placeNode = sNodes.Count;
            sNodes.Add(new JsonObject
            {
                ["name"] = "ShooterPlacement",
                ["translation"] = sg.Arr(new[] { place.X, place.Y, place.Z }),
                ["rotation"] = sg.Arr(new[] { rot.X, rot.Y, rot.Z, rot.W }),
            });
            int rootNode = sNodes.Count;
            sNodes.Add(new JsonObject
            {
                ["name"] = "ModMakerRoot",
                ["translation"] = sg.Arr(new[] { 0f, ctx.lift + groundOffset, 0f }),
            });
            ((JsonObject)sNodes[placeNode])["children"] = new JsonArray { rootNode };

            // Bone i is node boneBase + i; the joint list, parent links and hand attachment rely
            // on this.
            int boneBase = sNodes.Count;
            for (int i = 0; i < ctx.BoneCount; i++)
            {
                var node = new JsonObject
                {
                    ["name"] = ctx.bones[i].Name ?? "bone_" + ctx.bones[i].Tag,
                    ["translation"] = sg.Arr(new[] { poseT[i].X, poseT[i].Y, poseT[i].Z }),
                    ["rotation"] = sg.Arr(new[] { poseR[i].X, poseR[i].Y, poseR[i].Z, poseR[i].W }),
                };
                // Scale is written only where it differs from one.
                if (ctx.LocalScales[i] != Vector3.One)
                    node["scale"] = sg.Arr(new[] { ctx.LocalScales[i].X, ctx.LocalScales[i].Y, ctx.LocalScales[i].Z });
                node["extras"] = new JsonObject { ["boneTag"] = ctx.bones[i].Tag };
                sNodes.Add(node);
            }
            var roots = new JsonArray();
            for (int i = 0; i < ctx.BoneCount; i++)
            {
                int parent = ctx.bones[i].ParentIndex;
                // A bone with no valid parent, or with itself as parent, becomes a root under
                // ModMakerRoot.
                if (parent >= 0 && parent < ctx.BoneCount && parent != i)
                {
                    var parentNode = sNodes[boneBase + parent] as JsonObject;
                    if (parentNode["children"] == null)
                        parentNode["children"] = new JsonArray();
                    ((JsonArray)parentNode["children"]).Add(boneBase + i);
                }
                else
                {
                    roots.Add(boneBase + i);
                }
            }
            ((JsonObject)sNodes[rootNode])["children"] = roots;

            // Inverse binds come from the bind pose, not the aim pose. Writing each Matrix4x4 row
            // in order, with translation in M41 to M43, gives the column-major layout glTF reads.
            var ibm = new float[ctx.BoneCount * 16];
            for (int i = 0; i < ctx.BoneCount; i++)
            {
                Matrix4x4.Invert(bindWorld[i], out Matrix4x4 inv);
                Array.Copy(new[] { inv.M11, inv.M12, inv.M13, 0f, inv.M21, inv.M22, inv.M23, 0f, inv.M31, inv.M32, inv.M33, 0f, inv.M41, inv.M42, inv.M43, 1f }, 0, ibm, i * 16, 16);
            }
            var joints = new JsonArray();
            for (int i = 0; i < ctx.BoneCount; i++)
                joints.Add(boneBase + i);
            // The skin uses ModMakerRoot as its skeleton root and lists every bone as a joint, in
            // bone-index order.
            sg.Skins.Add(new JsonObject
            {
                ["name"] = model + "_skin",
                ["joints"] = joints,
                ["skeleton"] = rootNode,
                ["inverseBindMatrices"] = sg.AccFloat(ibm, "MAT4", ctx.BoneCount, false, null),
            });

            var pedPrims = new JsonArray();
            long pedTris = 0L;
            foreach (Prim prim in ctx.prims)
            {
                pedTris += prim.Indices.Count / 3;
                pedPrims.Add(sg.Primitive(prim.Positions, prim.Normals, prim.UV, prim.JointIndices, prim.JointWeights, prim.Indices, pedMats[prim.Mat]));
            }
            sg.Meshes.Add(new JsonObject { ["name"] = model, ["primitives"] = pedPrims });
            var pedMeshObj = (JsonObject)sNodes[meshNode];
            // Mesh 0 and skin 0 are the ped's because they are the first added to this builder;
            // the gun mesh added next is mesh 1.
            pedMeshObj["mesh"] = 0;
            pedMeshObj["skin"] = 0;

            var gunPrims = new JsonArray();
            long gunTris = 0L;
            foreach (Prim prim in ctx.gun.Prims)
            {
                gunTris += prim.Indices.Count / 3;
                // Gun prims have no joint data and move rigidly with the gun node.
                gunPrims.Add(sg.Primitive(prim.Positions, prim.Normals, prim.UV, null, null, prim.Indices, gunMats[prim.Mat]));
            }
            sg.Meshes.Add(new JsonObject { ["name"] = PISTOL, ["primitives"] = gunPrims });

            // The gun node takes the grip inverse as its transform; any scale in it is discarded.
            Matrix4x4.Decompose(ctx.gun.GripInv, out _, out Quaternion gripRot, out Vector3 gripPos);
            // The gun node names gunNode + 1 as its child, which holds only because the muzzle
            // node is added right after it.
            int gunNode = sNodes.Count;
            sNodes.Add(new JsonObject
            {
                ["name"] = PISTOL,
                ["mesh"] = 1,
                ["translation"] = sg.Arr(new[] { gripPos.X, gripPos.Y, gripPos.Z }),
                ["rotation"] = sg.Arr(new[] { gripRot.X, gripRot.Y, gripRot.Z, gripRot.W }),
                ["children"] = new JsonArray { gunNode + 1 },
                ["extras"] = new JsonObject
                {
                    ["attach"] = handName,
                    ["boneTag"] = (int)handTag,
                    ["grip"] = ctx.gun.Grip ? "Gun_GripR at the hand bone (node transform = inverse GripR)" : "weapon origin (no Gun_GripR)",
                },
            });
            sNodes.Add(new JsonObject
            {
                ["name"] = "Gun_Muzzle",
                ["translation"] = sg.Arr(new[] { ctx.gun.Muzzle.X, ctx.gun.Muzzle.Y, ctx.gun.Muzzle.Z }),
                ["extras"] = new JsonObject { ["fallbackTip"] = ctx.gun.Fallback },
            });
            // Putting the gun under the hand bone node makes it follow the posed hand.
            var handNode = (JsonObject)sNodes[boneBase + ctx.handIdx];
            if (handNode["children"] == null)
                handNode["children"] = new JsonArray();
            ((JsonArray)handNode["children"]).Add(gunNode);

            var shooter = new JsonObject();
            shooter["pedHeightM"] = R4(pedHeight);
            shooter["model"] = model;
            shooter["variation"] = "000";
            shooter["handBone"] = new JsonObject { ["name"] = handName, ["boneTag"] = (int)handTag, ["node"] = boneBase + ctx.handIdx };
            shooter["weapon"] = new JsonObject
            {
                ["model"] = PISTOL,
                ["node"] = gunNode,
                ["muzzleNode"] = gunNode + 1,
                ["muzzleLocalM"] = SV3(ctx.gun.Muzzle),
                ["barrelAxis"] = "+X",
                ["attach"] = ctx.gun.Grip ? "Gun_GripR bone at the hand bone, no rescale" : "weapon origin at the hand bone (Gun_GripR missing), no rescale",
                ["gripBone"] = ctx.gun.Grip ? "Gun_GripR" : null,
                ["gripPosInGunM"] = SV3(ctx.gun.GripPosM),
                ["fallbackTip"] = ctx.gun.Fallback,
            };
            shooter["clipName"] = aimName;
            shooter["pose"] = new JsonObject
            {
                ["kind"] = "static",
                ["frame"] = 0,
                ["fps"] = FPS,
                ["animation"] = null,
                ["grounded"] = true,
                ["groundOffsetM"] = R4(groundOffset),
                ["minYM"] = R4(poseMinY),
                ["tried"] = aimTried,
            };
            shooter["placement"] = new JsonObject
            {
                ["node"] = "ShooterPlacement",
                ["translationM"] = SV3(place),
                ["yawDeg"] = R4(Deg(yaw)),
                ["axis"] = "Y only",
                ["world"] = "shared with ped.glb: victim feet at the origin, victim faces +Z, shooter on the victim's +Z axis facing -Z",
            };
            shooter["muzzleWorldM"] = SV3(muzzleWorld);
            shooter["aimDir"] = SV3(aimDir);
            shooter["distanceM"] = R4(SHOOTER_DIST_M);
            shooter["muzzleToTargetM"] = R4(Vector3.Distance(muzzleWorld, target));
            shooter["targetM"] = SV3(target);
            shooter["targetSource"] = "victim headCenterM (ped.glb, bind/standing)";
            shooter["aimErrorDeg"] = R4(aimErr);
            shooter["aimPitchErrorDeg"] = R4(pitchErr);
            shooter["aimYawErrorDeg"] = R4(yawErr);
            shooter["headCenterWorldM"] = SV3(headWorld);
            shooter["calibrate"] = new JsonObject
            {
                ["weaponGripOffset"] = "TODO-calibrate (Gun_GripR placed exactly on " + handName + ", no extra offset; not checked against an in-game screenshot)",
                ["fingers"] = "TODO-calibrate (finger pose is whatever the aim clip carries; the index finger rests along the slide, not on the trigger)",
                ["aimPitch"] = $"TODO-calibrate (yaw-only correction; residual pitch {pitchErr:0.0} deg left as authored)",
                ["distanceM"] = "TODO-calibrate (4.5 m from the brief)",
            };
            sg.SceneExtras = new JsonObject
            {
                ["modmaker"] = new JsonObject
                {
                    ["shooter"] = shooter,
                    ["upAxis"] = "Y",
                    ["units"] = "m",
                    ["origin"] = "victim feet (shared world with ped.glb)",
                    ["source"] = "buyer-install",
                    ["cacheKey"] = cacheKey,
                    ["exporter"] = EngineVersion(),
                },
            };
            // Only the mesh node and ShooterPlacement are scene roots; everything else hangs below
            // the placement.
            sg.Scenes.Add(new JsonObject { ["name"] = "shooter", ["nodes"] = new JsonArray { meshNode, placeNode } });
            byte[] glb = sg.Build();
            AtomicWrite(Path.Combine(dir, "shooter.glb"), glb);
            Log($"SHOOTER-OK shooter.glb bytes={glb.Length} tris={pedTris}+{gunTris} bones={ctx.BoneCount} clip={aimName} hand={handName} distanceM={SHOOTER_DIST_M} aimErrorDeg={aimErr:0.00}");
            // The shooter path always reports success with isFall false.
            return (true, false, $"{model}: {pedTris} tris + {PISTOL} {gunTris} tris, pose {aimName}, hand {handName}, aim error {aimErr:0.0} deg");
        }

        // Victim: the first configured clip that falls from standing to the ground.
        bool decoded = false;
        bool isFall = false;
        string clipError = null;
        string fallName = null;
        int frameCount = 1;
        float fallDuration = 0f;
        float[] keyTimes = null;
        ClipData fallClip = null;
        var tried = new JsonArray();
        // With TALLARIA_TEST_NO_FALL=1, no clip is tried and the bind-pose export path runs.
        var candidates = Environment.GetEnvironmentVariable("TALLARIA_TEST_NO_FALL") == "1" ? Array.Empty<(string, string, bool)>() : CLIPS;
        // Candidates are tried in order; a rejection logs, records the reason and continues, and
        // the first accepted clip ends the loop.
        foreach (var candidate in candidates)
        {
            string dictName = candidate.Item1;
            string clipName = candidate.Item2;
            string label = dictName + "/" + clipName;
            try
            {
                RpfFileEntry ycdEntry = idx.Find(dictName + ".ycd");
                if (ycdEntry == null)
                    throw new Exception("clip dictionary " + dictName + ".ycd not found");
                // Clip lookup uses the JenkHash of the name as the map key, as in the shooter
                // path.
                if (!Load<YcdFile>(ycdEntry).ClipMap.TryGetValue((MetaHash)JenkHash.GenHash(clipName), out ClipMapEntry entry) || entry?.Clip == null)
                    throw new Exception("clip " + label + " not found");
                ClipData clip = ctx.BuildClipData(entry, FPS, true);
                if (clip == null)
                    throw new Exception("clip has no animation data");
                if (clip.Used == 0)
                    throw new Exception($"clip has no tracks for this skeleton ({clip.Skipped} unmatched)");
                float headStart = ctx.ComputeHeadCenter(ctx.ComputeFrameMatrices(clip, 0, 0f)).Y;
                float headEnd = ctx.ComputeHeadCenter(ctx.ComputeFrameMatrices(clip, clip.Frames - 1, 0f)).Y;
                // The negated form also rejects NaN heights; a fall must start above 1.4 m and end
                // below 0.4 m.
                if (!(headStart > 1.4f) || !(headEnd < 0.4f))
                    throw new Exception($"not a fall from standing (head {headStart:0.00} -> {headEnd:0.00} m)");
                fallClip = clip;
                fallName = label;
                isFall = true;
                tried.Add(label + ": ok");
                Log($"CLIP chosen {label} from {ycdEntry.Path} head {headStart:0.00} -> {headEnd:0.00} m");
            }
            catch (Exception e)
            {
                tried.Add(label + ": " + One(e.Message));
                Log("WARN clip " + label + " rejected: " + One(e.Message));
                continue;
            }
            // Reached only after an accepted clip; the catch block continues past it.
            break;
        }

        // Turn the clip so the pelvis faces +Z at frame 0.
        float facingFix = 0f;
        if (fallClip != null)
        {
            Matrix4x4[] first = ctx.ComputeFrameMatrices(fallClip, 0, 0f);
            Vector3 fwd = Vector3.TransformNormal(Vector3.UnitZ, ctx.invBind[pelvis] * first[pelvis]);
            float heading = MathF.Atan2(fwd.X, fwd.Z);
            // 0.008726646 rad is half a degree; smaller headings are left alone.
            if (MathF.Abs(heading) > 0.008726646f)
            {
                Quaternion turn = Quaternion.CreateFromAxisAngle(Vector3.UnitY, -heading);
                // Only root bones (no valid parent) are turned, since their children inherit the
                // rotation.
                for (int i = 0; i < ctx.BoneCount; i++)
                {
                    int parent = ctx.bones[i].ParentIndex;
                    if (parent >= 0 && parent < ctx.BoneCount && parent != i)
                        continue;
                    if (!fallClip.RotationTracks.TryGetValue(i, out Quaternion[] rots))
                    {
                        // A root with no track gets one filled from its bind value on every frame,
                        // so the turn applies across the whole clip.
                        rots = Enumerable.Repeat(ctx.LocalRotations[i], fallClip.Frames).ToArray();
                        fallClip.RotationTracks[i] = rots;
                    }
                    if (!fallClip.TranslationTracks.TryGetValue(i, out Vector3[] trans))
                    {
                        trans = Enumerable.Repeat(ctx.LocalTranslations[i], fallClip.Frames).ToArray();
                        fallClip.TranslationTracks[i] = trans;
                    }
                    for (int f = 0; f < fallClip.Frames; f++)
                    {
                        // Concatenate applies the track rotation first and the turn second,
                        // turning each root in its parent frame; its translation is turned by the
                        // same amount.
                        rots[f] = Quaternion.Normalize(Quaternion.Concatenate(rots[f], turn));
                        trans[f] = Vector3.Transform(trans[f], turn);
                    }
                }
                // Example: a frame-0 heading of 30 degrees turns the clip by -30 degrees, and
                // facingFix records -30.
                facingFix = -heading * 180f / MathF.PI;
                Vector3 fwdAfter = Vector3.TransformNormal(Vector3.UnitZ, ctx.invBind[pelvis] * ctx.ComputeFrameMatrices(fallClip, 0, 0f)[pelvis]);
                Log($"CLIP facing fix: frame-0 pelvis heading {heading * 180f / MathF.PI:0.0} deg -> rotated {facingFix:0.0} deg about +Y, now fwd=({fwdAfter.X:0.00},{fwdAfter.Y:0.00},{fwdAfter.Z:0.00})");
            }
        }

        // Without a clip, offsets stay a single zero and hitPos stays the bind-pose head centre.
        float[] groundOffsets = new float[1];
        float maxOffset = 0f;
        Vector3 hitPos = ctx.headCenterBind;
        if (fallClip != null)
        {
            decoded = true;
            frameCount = fallClip.Frames;
            fallDuration = fallClip.DurS;
            keyTimes = new float[frameCount];
            // Keys are fixed at FPS, the rate passed to BuildClipData.
            for (int i = 0; i < frameCount; i++)
                keyTimes[i] = i / (float)FPS;
            // Each frame's offset lifts that frame's lowest skinned point to y=0; maxOffset keeps
            // the largest absolute shift for the manifest.
            groundOffsets = new float[frameCount];
            for (int i = 0; i < frameCount; i++)
            {
                groundOffsets[i] = -ctx.LowestSkinnedY(ctx.ComputeFrameMatrices(fallClip, i, 0f));
                maxOffset = Math.Max(maxOffset, Math.Abs(groundOffsets[i]));
            }
            // The hit position is the head centre at frame 0 with that frame's ground offset
            // applied.
            hitPos = ctx.ComputeHeadCenter(ctx.ComputeFrameMatrices(fallClip, 0, groundOffsets[0]));
            var samples = new List<string>();
            // Log samples at quarter points; 41 frames give 0, 10, 20, 30, 40, and a one-frame
            // clip samples frame 0 each time.
            foreach (int f in new[] { 0, frameCount / 4, frameCount / 2, 3 * frameCount / 4, frameCount - 1 })
                samples.Add($"f{f}:{ctx.ComputeHeadCenter(ctx.ComputeFrameMatrices(fallClip, f, groundOffsets[f])).Y:0.00}");
            Log($"CLIP {fallName} frames={frameCount} durationS={fallDuration:0.000} groundOffset f0={groundOffsets[0]:0.000} end={groundOffsets[frameCount - 1]:0.000} max|{maxOffset:0.000}| head-centre y: {string.Join(" ", samples)}");
        }
        else
        {
            clipError = "no standing-to-ground fall clip decoded; exported the static bind pose with no animation (" + string.Join("; ", tried.Select(x => (string)x)) + ")";
            Log("WARN " + clipError);
        }

        // The victim glb uses its own builder on ctx, laid out as ped mesh, ModMakerRoot, then
        // bone nodes from pedBoneBase.
        ctx.Gltf = new GlbBuilder();
        var matIdx = new List<int>();
        foreach (var mat in materials)
            matIdx.Add(ctx.Gltf.Material(mat.name, mat.png, mat.alpha));
        JsonArray nodes = ctx.Gltf.Nodes;
        int pedMeshNode = nodes.Count;
        nodes.Add(new JsonObject { ["name"] = model });
        int pedRootNode = nodes.Count;
        // The static root carries only the lift; when a clip is decoded, the channel added on this
        // node animates its translation.
        nodes.Add(new JsonObject
        {
            ["name"] = "ModMakerRoot",
            ["translation"] = ctx.Gltf.Arr(new[] { 0f, ctx.lift, 0f }),
        });
        int pedBoneBase = nodes.Count;
        for (int i = 0; i < ctx.BoneCount; i++)
        {
            var node = new JsonObject
            {
                ["name"] = ctx.bones[i].Name ?? "bone_" + ctx.bones[i].Tag,
                ["translation"] = ctx.Gltf.Arr(new[] { ctx.LocalTranslations[i].X, ctx.LocalTranslations[i].Y, ctx.LocalTranslations[i].Z }),
                ["rotation"] = ctx.Gltf.Arr(new[] { ctx.LocalRotations[i].X, ctx.LocalRotations[i].Y, ctx.LocalRotations[i].Z, ctx.LocalRotations[i].W }),
            };
            if (ctx.LocalScales[i] != Vector3.One)
                node["scale"] = ctx.Gltf.Arr(new[] { ctx.LocalScales[i].X, ctx.LocalScales[i].Y, ctx.LocalScales[i].Z });
            node["extras"] = new JsonObject { ["boneTag"] = ctx.bones[i].Tag };
            nodes.Add(node);
        }
        var boneRoots = new JsonArray();
        for (int i = 0; i < ctx.BoneCount; i++)
        {
            int parent = ctx.bones[i].ParentIndex;
            if (parent >= 0 && parent < ctx.BoneCount && parent != i)
            {
                var parentNode = nodes[pedBoneBase + parent] as JsonObject;
                if (parentNode["children"] == null)
                    parentNode["children"] = new JsonArray();
                ((JsonArray)parentNode["children"]).Add(pedBoneBase + i);
            }
            else
            {
                boneRoots.Add(pedBoneBase + i);
            }
        }
        ((JsonObject)nodes[pedRootNode])["children"] = boneRoots;

        // Same inverse-bind layout as in the shooter path, from the bind pose.
        var invBindData = new float[ctx.BoneCount * 16];
        for (int i = 0; i < ctx.BoneCount; i++)
        {
            Matrix4x4.Invert(bindWorld[i], out Matrix4x4 inv);
            Array.Copy(new[] { inv.M11, inv.M12, inv.M13, 0f, inv.M21, inv.M22, inv.M23, 0f, inv.M31, inv.M32, inv.M33, 0f, inv.M41, inv.M42, inv.M43, 1f }, 0, invBindData, i * 16, 16);
        }
        var jointList = new JsonArray();
        for (int i = 0; i < ctx.BoneCount; i++)
            jointList.Add(pedBoneBase + i);
        ctx.Gltf.Skins.Add(new JsonObject
        {
            ["name"] = model + "_skin",
            ["joints"] = jointList,
            ["skeleton"] = pedRootNode,
            ["inverseBindMatrices"] = ctx.Gltf.AccFloat(invBindData, "MAT4", ctx.BoneCount, false, null),
        });

        var primitives = new JsonArray();
        long tris = 0L;
        foreach (Prim prim in ctx.prims)
        {
            tris += prim.Indices.Count / 3;
            primitives.Add(ctx.Gltf.Primitive(prim.Positions, prim.Normals, prim.UV, prim.JointIndices, prim.JointWeights, prim.Indices, matIdx[prim.Mat]));
        }
        ctx.Gltf.Meshes.Add(new JsonObject { ["name"] = model, ["primitives"] = primitives });
        var pedMesh = (JsonObject)nodes[pedMeshNode];
        pedMesh["mesh"] = 0;
        pedMesh["skin"] = 0;

        float animEnd = 0f;
        if (decoded)
        {
            AnimationTrackState animState = default;
            // When the last key falls before 1.9999 s, one extra key at LOOP_PERIOD_S is appended;
            // animEnd then comes from that key.
            animState.hold = keyTimes[frameCount - 1] < 1.9999f;
            animState.keys = animState.hold ? frameCount + 1 : frameCount;
            float[] times = animState.hold ? keyTimes.Append(LOOP_PERIOD_S).ToArray() : keyTimes;
            animEnd = times[animState.keys - 1];
            // One time accessor with animState.keys entries is created once and shared by every
            // channel through animState.
            animState.TimeAccessor = ctx.Gltf.AccFloat(times, "SCALAR", animState.keys, true, null);
            animState.samplers = new JsonArray();
            animState.channels = new JsonArray();
            foreach (var posTrack in fallClip.TranslationTracks)
                ctx.AddGltfChannel(posTrack.Value.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray(), "VEC3", pedBoneBase + posTrack.Key, "translation", ref animState);
            foreach (var rotTrack in fallClip.RotationTracks)
                ctx.AddGltfChannel(rotTrack.Value.SelectMany(q => new[] { q.X, q.Y, q.Z, q.W }).ToArray(), "VEC4", pedBoneBase + rotTrack.Key, "rotation", ref animState);
            // The root channel is built from the per-frame ground offsets and targets
            // ModMakerRoot.
            ctx.AddGltfChannel(groundOffsets.SelectMany<float, float>(ctx.TranslationOffsets).ToArray(), "VEC3", pedRootNode, "translation", ref animState);
            ctx.Gltf.Animations.Add(new JsonObject
            {
                ["name"] = fallName,
                ["samplers"] = animState.samplers,
                ["channels"] = animState.channels,
            });
        }

        var manifest = new JsonObject { ["pedHeightM"] = R4(pedHeight) };
        manifest["headBone"] = new JsonObject
        {
            ["name"] = HEAD_BONE,
            ["boneTag"] = HEAD_TAG,
            ["node"] = pedBoneBase + ctx.headIdx,
            ["bindPosM"] = ctx.ToJsonVector(headBindPos),
            ["headCenterM"] = ctx.ToJsonVector(ctx.headCenterBind),
            ["headTopM"] = R4(headTop),
            ["hitPosM"] = ctx.ToJsonVector(hitPos),
            ["headHeightM"] = R4(headHeight),
            ["anchor"] = "headCenterM",
            ["headHeightSource"] = "span of vertices skin-weighted mostly to SKEL_Head",
            ["hitPosSource"] = decoded ? "standing head centre at clip.hitFrame 0 (grounded)" : "standing head centre, bind pose (no clip)",
        };
        var clipJson = new JsonObject
        {
            ["name"] = fallName,
            ["fps"] = FPS,
            ["durationS"] = R4(fallDuration),
            ["frames"] = frameCount,
            ["hitFrame"] = 0,
            ["hitPose"] = "standing",
            ["animDurationS"] = R4(animEnd),
        };
        // Loop timing is written only for a decoded clip; the period and hold end are both the
        // larger of LOOP_PERIOD_S and animEnd.
        clipJson["loop"] = decoded
            ? new JsonObject
            {
                ["mode"] = "reset",
                ["periodS"] = R4(Math.Max(LOOP_PERIOD_S, animEnd)),
                ["fallEndS"] = R4(fallDuration),
                ["holdUntilS"] = R4(Math.Max(LOOP_PERIOD_S, animEnd)),
            }
            : null;
        clipJson["decoded"] = decoded;
        clipJson["kind"] = isFall ? "fall" : "bind-pose";
        // The fall is the only animation added, so its index is 0.
        clipJson["animation"] = decoded ? 0 : (int?)null;
        clipJson["grounded"] = decoded;
        clipJson["groundOffsetMaxM"] = R4(maxOffset);
        clipJson["rootMotion"] = "SKEL_ROOT tracks kept, mover tracks ignored";
        clipJson["facingFixDeg"] = R4(facingFix);
        clipJson["tried"] = tried;
        clipJson["error"] = clipError;
        manifest["clip"] = clipJson;
        manifest["upAxis"] = "Y";
        manifest["units"] = "m";
        manifest["origin"] = "feet, ground at y=0";
        manifest["facing"] = "+Z (glTF front)";
        manifest["source"] = "buyer-install";
        manifest["cacheKey"] = cacheKey;
        manifest["model"] = model;
        manifest["variation"] = "000";
        manifest["components"] = new JsonArray(components.Select(c => (JsonNode)JsonValue.Create(c.Name)).ToArray());
        manifest["exporter"] = EngineVersion();
        ctx.Gltf.SceneExtras = new JsonObject { ["modmaker"] = manifest };
        // The scene roots are the mesh node and ModMakerRoot; the bones hang under the root.
        ctx.Gltf.Scenes.Add(new JsonObject { ["name"] = "ped", ["nodes"] = new JsonArray { pedMeshNode, pedRootNode } });
        byte[] pedGlb = ctx.Gltf.Build();
        AtomicWrite(Path.Combine(dir, "ped.glb"), pedGlb);
        Log($"PED-OK ped.glb bytes={pedGlb.Length} tris={tris} verts={ctx.prims.Sum(p => p.Positions.Count)} prims={ctx.prims.Count} bones={ctx.BoneCount} textures={materials.Count(m => m.png != null)} pedHeightM={pedHeight:0.000} headHeightM={headHeight:0.000} headTopM={headTop:0.000} headCenterM=({ctx.headCenterBind.X:0.000},{ctx.headCenterBind.Y:0.000},{ctx.headCenterBind.Z:0.000}) bindPosM=({headBindPos.X:0.000},{headBindPos.Y:0.000},{headBindPos.Z:0.000}) hitPosM=({hitPos.X:0.000},{hitPos.Y:0.000},{hitPos.Z:0.000}) clip={fallName} kind={(isFall ? "fall" : decoded ? "static-pose" : "bind-pose")} clip.decoded={decoded} frames={frameCount} durationS={fallDuration:0.000}");
        // decoded and isFall are set only when a fall clip is accepted, so both are true or both
        // false on this path.
        return (decoded, isFall, isFall
            ? $"{model}: {tris} tris, {ctx.BoneCount} bones, fall {fallName} {frameCount} frames"
            : model + " exported without a fall clip: " + clipError);
    }
}

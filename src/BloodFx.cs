/*
 * Reads a blood effects table file into sections of rows, names the fields of one row as JSON, and
 * builds JSON reports around that data. Parse fills a Dat. Preview looks up the HEAD row for the
 * PISTOL_SMALL group in DEAD_MP, falling back to DEAD, to get a row id. It then reads that id's
 * entry and exit rows through Row and links each row's fxBody effect to the pack's effect JSON.
 * Decals collects the non-zero decal ids from Preview's rows, and DecalsFromGtaMem or
 * DecalsFromGta search the install's archives for lines that mention those ids, caching results in
 * memory and on disk. Evolutions and CalibrationRaw walk the effect, emitter and particle JSON and
 * do not use the table file.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CodeWalker.GameFiles;
internal static class BloodFx {
  public class Dat { public string? Version; public Dictionary<string,Dictionary<string,string[]>> Tables=new(); public Dictionary<string,Dictionary<string,string[]>> Info=new(); } // TABLE_* sections keyed without the prefix, info sections by their name; rows keyed by their first field
  /// <summary>
  /// Order matters: field i of a HEAD row (key excluded) is the id for Groups[i], so PISTOL_SMALL
  /// is read at index 5.
  /// </summary>
  public static readonly string[] Groups = {"PUNCH_KICK","MELEE_WOOD","MELEE_METAL","MELEE_SHARP","MELEE_GENERIC","PISTOL_SMALL","PISTOL_LARGE","PISTOL_SILENCED","RUBBER","SMG","SHOTGUN","RIFLE_ASSAULT","RIFLE_SNIPER","ROCKET","GRENADE","MOLOTOV","FIRE","EXPLOSION","LASER","STUNGUN","HEAVY_MG","VEHICLE_MG","CLOWN","ALIEN"};
  /// <summary>
  /// Names for HEAD columns past the Groups count; any columns beyond these are labelled col plus
  /// their one-based position.
  /// </summary>
  public static readonly string[] GroupsExtra = {"SKELETON"};
  /// <summary>
  /// Names of the leading numeric fields of an info row, 33 in all; Row assigns them by position.
  /// </summary>
  private static readonly string[] NumCols={"prob","decalSplatNorm","decalSplatSoak","decalSprayNorm","decalSpraySoak","decalMistNorm","decalMistSoak",
    "colTintR","colTintG","colTintB","sprayDotThresh","mistThresh","lodRangeHi","lodRangeLo","numProbesHi","numProbesLo","probeVariation",
    "probeDistA","probeDistB","sizeAHiMin","sizeAHiMax","sizeALoMin","sizeALoMax","sizeBHiMin","sizeBHiMax","sizeBLoMin","sizeBLoMax",
    "lifeMin","lifeMax","fadeInTime","growth0","growth1","growth2"};
  /// <summary>
  /// Effect-name columns that follow the numbers; a '-' field becomes JSON null.
  /// </summary>
  private static readonly string[] FxCols={"fxBody","fxBodyArmour","fxHeavyArmour","fxUnderwater"};
  /// <summary>
  /// Returns null for a null or missing path. Text is read as Latin-1 and split on LF; Trim removes
  /// any CR. Only lines between a START marker and an END marker are stored.
  /// </summary>
  public static Dat? Parse(string path){
    if(path==null||!File.Exists(path))return null; var d=new Dat(); string? cur=null;
    foreach(var line in File.ReadAllText(path,Encoding.Latin1).Split('\n')){
      var t=line.Trim(); if(t.Length==0||t.StartsWith("#"))continue;
      // Only the first line made of digits and dots becomes the version; once it is set, such
      // lines are handled like any other line.
      if(d.Version==null&&Regex.IsMatch(t,@"^[0-9.]+$")){d.Version=t;continue;}
      // A START marker opens its section, and any END marker closes whatever is open, so lines
      // between an END and the next START are dropped. E.g. BLOODFX_TABLE_DEAD_MP_START sets cur
      // to TABLE_DEAD_MP.
      var m=Regex.Match(t,@"^BLOODFX_(TABLE_\w+|ENTRY_INFO|EXIT_INFO)_(START|END)$"); if(m.Success){cur=m.Groups[2].Value=="START"?m.Groups[1].Value:null;continue;}
      // Fields split on spaces and tabs; a line with a key but no values is skipped.
      if(cur==null)continue; var p=t.Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries); if(p.Length<2)continue;
      // TABLE_DEAD_MP is stored in Tables under DEAD_MP; ENTRY_INFO and EXIT_INFO keep their names
      // in Info.
      var section=cur.StartsWith("TABLE_")?d.Tables:d.Info; var key=cur.StartsWith("TABLE_")?cur[6..]:cur; if(!section.TryGetValue(key,out var tab))section[key]=tab=new();
      // On a duplicate key the first row wins. The stored array omits the key field.
      if(!tab.ContainsKey(p[0]))tab[p[0]]=p[1..];
    }
    return d;
  }
  /// <summary>
  /// Invariant culture makes "1.5" read the same under any locale; text that does not parse stays a
  /// JSON string.
  /// </summary>
  private static JsonNode? Num(string s)=>double.TryParse(s,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var v)?JsonValue.Create(v):JsonValue.Create(s);
  /// <summary>
  /// Returns null for a null row, so Preview can pass a failed lookup straight through. Fields are
  /// consumed left to right, with i carried from one group of columns to the next.
  /// </summary>
  public static JsonObject? Row(string[] r){
    if(r==null)return null; var o=new JsonObject(); int i=0;
    // Naming stops at the first non-numeric field, at the end of the row, or after 33 fields.
    for(;i<r.Length&&i<NumCols.Length&&double.TryParse(r[i],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out _);i++)o[NumCols[i]]=Num(r[i]);
    // E.g. 30 numbers followed by an effect name give "found 30"; the last three numeric names are
    // absent, and the effect columns still start at the name.
    if(i!=NumCols.Length)o["parseWarning"]=$"expected {NumCols.Length} numbers before FX_SYSTEM, found {i}";
    // Up to four effect columns follow from wherever the numbers stopped.
    for(int k=0;k<FxCols.Length&&i<r.Length;k++,i++)o[FxCols[k]]=r[i]=="-"?null:r[i];
    // The next two fields, if present, are SIZE_EVO and the effect probability; non-numeric text
    // stays a string.
    if(i<r.Length)o["sizeEvo"]=Num(r[i++]);
    if(i<r.Length)o["fxProb"]=Num(r[i++]);
    // Everything left over goes into bloodDamage in order, with '-' as null.
    var bd=new JsonArray(); for(;i<r.Length;i++)bd.Add(r[i]=="-"?null:r[i]);
    o["bloodDamage"]=bd;
    o["raw"]=new JsonArray(r.Select(s=>(JsonNode?)JsonValue.Create(s)).ToArray()); return o;
  }
  /// <summary>
  /// The scenario is fixed: HEAD zone and the PISTOL_SMALL group. inPack reports whether an effect
  /// name exists in the pack; jEff maps effect names to effect JSON and is read for EventEmitters.
  /// </summary>
  public static JsonObject Preview(Dat? d, Func<string,bool> inPack, JsonObject jEff){
    var pv=new JsonObject{
      ["scenario"]=new JsonObject{["zone"]="HEAD",["weapon"]="WEAPON_PISTOL",["effectGroup"]="PISTOL_SMALL",["kill"]=true,["tableUsed"]="DEAD_MP",
        ["why"]="FiveM runs the multiplayer tables (assumption, matches the killfx install notes); DEAD = the killing shot. ALIVE_MP/DEAD/ALIVE rows listed for comparison"}};
    // Without a table, only the scenario and status are returned, with no rows or play list.
    if(d==null){pv["status"]="no bloodfx.dat next to the pack (or --dat): defaults only";return pv;}
    int gIdx=Array.IndexOf(Groups,"PISTOL_SMALL");
    var head=new JsonObject();
    // All four tables are reported; a table that is missing or has no HEAD row is recorded as
    // null.
    foreach(var order in new[]{"DEAD_MP","ALIVE_MP","DEAD","ALIVE"})
      if(d.Tables.TryGetValue(order,out var tbl)&&tbl.TryGetValue("HEAD",out var row)){
        // id is set only when the row has at least 24 fields, one per group; shorter rows give
        // null even if index 5 exists.
        var h=new JsonObject{["columns"]=row.Length,["id"]=row.Length>=Groups.Length?row[gIdx]:null,
          ["row"]=new JsonArray(row.Select(s=>(JsonNode?)JsonValue.Create(s)).ToArray())};
        // E.g. a 26-field row gets extraColumns [SKELETON, col26].
        if(row.Length>Groups.Length)h["extraColumns"]=new JsonArray(Enumerable.Range(Groups.Length,row.Length-Groups.Length)
            .Select(k=>(JsonNode?)JsonValue.Create(k-Groups.Length<GroupsExtra.Length?GroupsExtra[k-Groups.Length]:"col"+(k+1))).ToArray());
        head[order]=h;}
      else head[order]=null;
    pv["headRowLookup"]=head; pv["datVersion"]=d.Version;
    // The ALIVE tables never supply the id. A null id leaves both the entry and exit rows null.
    string? rowId=(string?)head["DEAD_MP"]?["id"]??(string?)head["DEAD"]?["id"]; pv["rowId"]=rowId;
    var play=new JsonArray();
    var rows=new JsonObject();
    foreach(var (tbl,kind) in new[]{("ENTRY_INFO","entry"),("EXIT_INFO","exit")}){
      // r stays null when the id is null, the info section is absent, or the id has no row there.
      string[]? r=null; if(rowId!=null&&d.Info.TryGetValue(tbl,out var info))info.TryGetValue(rowId,out r);
      var jr=Row(r);rows[kind]=jr;
      if(jr!=null){
        // When fxBody is '-' (null) the row is still listed under rows but adds nothing to play.
        string? fxBody=(string?)jr["fxBody"];if(fxBody==null)continue;
        var evos=new JsonArray();
        // Gathers evolution names from every emitter of the effect, deduplicated by exact string
        // and kept in first-seen order.
        if(jEff[fxBody]?["EventEmitters"] is JsonArray emit)foreach(var em in emit)
          foreach(var e in (em?["EvolutionList"]?["Evolutions"] as JsonArray)??new JsonArray())
            if(!evos.Any(x=>(string?)x==(string?)e))evos.Add((string?)e);
        // Values are cloned because a JsonNode can belong to only one parent. particleScale is
        // always 1.0; only the explanation depends on a case-insensitive 'size' evolution.
        play.Add(new JsonObject{["effect"]=fxBody,["role"]=kind,["fromRow"]=$"{tbl} {rowId}",["inPack"]=inPack(fxBody),["fxProb"]=jr["fxProb"]?.DeepClone(),
          ["when"]=kind=="entry"?"always (bullet entry)":"only when the game produces an exit wound for this shot (row present with an FX_SYSTEM); verify in the capture",["evolutionsOnEffect"]=evos,
          ["sizeEvo"]=jr["sizeEvo"]?.DeepClone(),
          ["particleScale"]=1.0,["particleScaleWhy"]=
            evos.Any(x=>((string?)x)!.Equals("size",StringComparison.OrdinalIgnoreCase))
              ?"the effect has a 'size' evolution: the game passes SIZE_EVO to it (value above); apply it through EvolvedKeyframeProps"
              :"no bloodfx.dat column scales the particle effect directly; SIZE_EVO only acts through a 'size' evolution and this effect has none, so particles play at 1.0. SIZE A/B, LIFE, FADEIN, GROWTH, COL_TINT are decal values (see decals)"});
      }}
    pv["play"]=play; pv["rows"]=rows;
    return pv;
  }
  public static JsonObject Decals(Dat? d, JsonObject? preview, JsonObject? game, string? gameWarn, string datName){
    var pr=preview?["rows"]; var pvRows=new JsonObject();
    foreach(var kind in new[]{"entry","exit"}){var jr=pr?[kind] as JsonObject; if(jr==null)continue;
      var slim=new JsonObject();
      // Copies only the decal-related fields, so prob and the effect columns are dropped; absent
      // fields become null.
      foreach(var k in new[]{"decalSplatNorm","decalSplatSoak","decalSprayNorm","decalSpraySoak","decalMistNorm","decalMistSoak","colTintR","colTintG","colTintB","sprayDotThresh","mistThresh","lodRangeHi","lodRangeLo","numProbesHi","numProbesLo","probeVariation","probeDistA","probeDistB","sizeAHiMin","sizeAHiMax","sizeALoMin","sizeALoMax","sizeBHiMin","sizeBHiMax","sizeBLoMin","sizeBLoMax","lifeMin","lifeMax","fadeInTime","growth0","growth1","growth2"})
        slim[k]=jr[k]?.DeepClone(); pvRows[kind]=slim;}
    var ids=new SortedSet<string>(); // every non-zero value in the decal columns of the rows above
    foreach(var kind in new[]{"entry","exit"}){var jr=pr?[kind] as JsonObject; if(jr==null)continue;
      // Values are compared as text: a numeric zero serializes as "0" and is skipped, and missing
      // fields are skipped too. E.g. splat values 5 and 0 add only "5".
      foreach(var k in new[]{"decalSplatNorm","decalSplatSoak","decalSprayNorm","decalSpraySoak","decalMistNorm","decalMistSoak"}){var v=jr[k]?.ToString(); if(v!=null&&v!="0")ids.Add(v);}}
    var o=new JsonObject{["status"]=game!=null&&game.Count>0?"partial":"todo",["bloodfxDat"]=datName,["previewRows"]=pvRows,
     ["decalIds"]=new JsonArray(ids.Select(s=>(JsonNode?)JsonValue.Create(s)).ToArray()),
     ["fromParticles"]="ptxu_Decal behaviours (e.g. blood_stab_col DecalID 1017, dimensions, life, fade, projection depth) are in particles."+"*.AllBehaviours.Decal",["gameTable"]=game};
    if(gameWarn!=null)o["gameTableWarning"]=gameWarn;
    o["todo"]=new JsonArray("decal id -> texture name/atlas: confirm the game file and columns (gameTable has the raw rows found in the buyer's install, if any)","decal textures: export from the buyer's install (textures are not in core.ypt)",
       "placement: probe A along the shot normal (probeDistA), probe B downward (probeDistB); sizes A/B min-max by LOD hi/lo; life/fade-in/growth","which of NORM/SOAK applies (soak = wet surface / repeated hits; assumption)");
    return o;}
  // In-process memo for DecalsFromGta, keyed on the install path, the archives' name/size/write time and the id set.
  private static readonly Dictionary<string,(JsonObject? j,string? w)> DecalMem=new();
  /// <summary>
  /// Passing mem as false bypasses the memo. Results are cloned when stored and when returned, so
  /// callers can change or attach the JSON without touching the memo.
  /// </summary>
  public static JsonObject? DecalsFromGtaMem(string gta,string outDir,IEnumerable<string> ids,out string? warn,bool mem){
    if(!mem)return DecalsFromGta(gta,outDir,ids,out warn);
    var idList=ids.ToList();
    // Update archives are sorted by name in descending order, and common.rpf comes last. This
    // order decides which copy of a same-named file is read, because DecalsFromGta keeps the first
    // one it sees.
    var parts=new List<string>(); var upd=Path.Combine(gta,"update"); if(Directory.Exists(upd))parts.AddRange(Directory.GetFiles(upd,"update*.rpf").OrderByDescending(x=>Path.GetFileName(x),StringComparer.OrdinalIgnoreCase));
    var cm=Path.Combine(gta,"common.rpf"); if(File.Exists(cm))parts.Add(cm);
    // Ids are deduplicated and sorted, so the same set given in any order maps to the same key.
    var key=gta+"|"+string.Join("|",parts.Select(f=>{var fi=new FileInfo(f);return fi.Name+":"+fi.Length+":"+fi.LastWriteTimeUtc.Ticks;}))+"|"+string.Join(",",new HashSet<string>(idList).OrderBy(x=>x));
    if(DecalMem.TryGetValue(key,out var memo)){warn=memo.w;return memo.j?.DeepClone() as JsonObject;}
    var j=DecalsFromGta(gta,outDir,idList,out warn);
    DecalMem[key]=(j?.DeepClone() as JsonObject,warn);
    return j;}
  /// <summary>
  /// Returns null with no warning for an empty id set. Otherwise it records every line that
  /// contains a wanted id as a whole token, from decal data files found inside the archives,
  /// including nested ones.
  /// </summary>
  public static JsonObject? DecalsFromGta(string gta,string outDir,IEnumerable<string> ids,out string? warn){
    warn=null; var want=new HashSet<string>(ids); if(want.Count==0)return null;
    var parts=new List<string>(); var upd=Path.Combine(gta,"update"); if(Directory.Exists(upd))parts.AddRange(Directory.GetFiles(upd,"update*.rpf").OrderByDescending(x=>Path.GetFileName(x),StringComparer.OrdinalIgnoreCase));
    var cm=Path.Combine(gta,"common.rpf"); if(File.Exists(cm))parts.Add(cm);
    // The on-disk signature combines each archive's name, size and write time with the sorted ids;
    // any change in these forces a rescan.
    var key=string.Join("|",parts.Select(f=>{var fi=new FileInfo(f);return fi.Name+":"+fi.Length+":"+fi.LastWriteTimeUtc.Ticks;}))+"|"+string.Join(",",want.OrderBy(x=>x));
    var cache=Path.Combine(outDir,"decal-data.cache.json");
    try{
      if(File.Exists(cache)){
        var o=JsonNode.Parse(File.ReadAllText(cache)) as JsonObject;
        if((string?)o?["sig"]==key){
          Console.WriteLine("DECALS cached");
          // Any failure to read or parse the cache is ignored and the scan runs.
          warn=(string?)o?["warn"]; return o?["table"]?.DeepClone() as JsonObject;}}}catch{}
    var j=new JsonObject(); var seen=new HashSet<string>();
    foreach(var gpath in parts){
      var f=new RpfFile(gpath,Path.GetRelativePath(gta,gpath).Replace('/','\\'));
      // An archive whose structure scan throws is skipped.
      try{f.ScanStructure(_=>{},_=>{});}catch{continue;}
      var hits=new List<RpfFileEntry>();
      void Walk(RpfFile rf){
        if(!ScanGuard.Usable(rf))return;
        // Selects entries whose ScanGuard name contains "decal" and ends in .dat, .meta or .xml,
        // with "effects" in the lower-cased path. The name checks are case-sensitive on whatever
        // ScanGuard.Name returns.
        foreach(var e in rf.AllEntries){var n=ScanGuard.Name(e);var p=ScanGuard.PathOf(e);if(e is RpfFileEntry fe&&n!=null&&p!=null&&n.Contains("decal")&&(n.EndsWith(".dat")||n.EndsWith(".meta")||n.EndsWith(".xml"))&&p.ToLowerInvariant().Contains("effects"))hits.Add(fe);}
        if(rf.Children!=null)foreach(var c in rf.Children)Walk(c);
      }
      Walk(f);
      foreach(var fe in hits){
        // Files are deduplicated by lower-case name across all archives, so the first archive in
        // the order above wins.
        if(!seen.Add(fe.NameLower))continue;
        byte[]? data; try{data=fe.File.ExtractFile(fe);}catch{continue;} if(data==null)continue;
        var txt=Encoding.Latin1.GetString(data);
        var rows=new JsonArray();
        foreach(var raw in txt.Split('\n')){
          var line=raw.Trim(); if(line.Length==0||line.StartsWith("#"))continue;
          // Splits on whitespace, angle brackets, quotes, equals signs and commas, so <id
          // value="5"/> yields the token 5 and matches id 5.
          var toks=Regex.Split(line,@"[\s<>""=,]+").Where(x=>x.Length>0).ToArray();
          // At most 80 lines are kept per file, each cut to 400 characters.
          if(toks.Any(want.Contains)&&rows.Count<80)rows.Add(line.Length>400?line[..400]:line);}
        if(Environment.GetEnvironmentVariable("EFX_DEBUG")=="1"){
          Console.Error.WriteLine($"DECAL-DEBUG {fe.Path} {data.Length} bytes, {rows.Count} rows; first lines:");
          foreach(var l in txt.Split('\n').Take(12))Console.Error.WriteLine($"  | {l.TrimEnd('\r')}");}
        j[fe.Path]=new JsonObject{["bytes"]=data.Length,["rowsWithIds"]=rows};}}
    // Warns only when no candidate file was read at all; files with no matching lines still count
    // as found.
    if(j.Count==0)warn="no decal data file found under effects folders in "+string.Join(", ",parts.Select(Path.GetFileName));
    // Writes to a per-process temp file and then moves it over the cache, so the cache is replaced
    // in one step instead of being written in place; failures are ignored.
    try{var tmp=cache+".tmp-"+Environment.ProcessId;
      File.WriteAllText(tmp,new JsonObject{["sig"]=key,["table"]=j.DeepClone(),["warn"]=warn}.ToJsonString());
      File.Move(tmp,cache,true);}catch{}
    return j;}

  // Per event emitter of every effect: its evolutions, the evolved keyframe props they drive, and other evolution fields found in its emitter and particle rules.
  public static JsonArray Evolutions(JsonObject jEff,JsonObject jEm,JsonObject jPa){
    var o=new JsonArray();
    // i counts emitters within each effect, giving event ids such as tag/0 and tag/1.
    foreach(var (tag,n) in jEff){int i=0;
      foreach(var em in (n?["EventEmitters"] as JsonArray)??new JsonArray()){
        // Evolution names in order; each item's EvolutionID indexes this list.
        var evs=(em?["EvolutionList"]?["Evolutions"] as JsonArray)?.Select(x=>(string?)x).ToList()??new List<string?>();
        var evo=em?["EvolutionList"]?["EvolvedKeyframeProps"];
        var ptxuEvo=new JsonArray();
        // Records the path of every key containing "Evol" in any case whose value is not null, []
        // or {}. It then recurses into every value, so nested matches are listed too.
        void Scan(JsonNode? node,string path){switch(node){case JsonObject jo:
          foreach(var (k,v) in jo){if(k.Contains("Evol",StringComparison.OrdinalIgnoreCase)&&v!=null&&v.ToJsonString()!="null"&&v.ToJsonString()!="[]"&&v.ToJsonString()!="{}")ptxuEvo.Add($"{path}.{k}");Scan(v,$"{path}.{k}");}
          break;case JsonArray ja:for(int x=0;x<ja.Count;x++)Scan(ja[x],$"{path}[{x}]");break;}}
        var particleRule=(string?)em?["ParticleRule"];var emitterRule=(string?)em?["EmitterRule"];
        // A missing rule name looks up the empty key, which adds nothing unless a rule is stored
        // under an empty name.
        Scan(jPa[particleRule??""],$"particles.{particleRule}");Scan(jEm[emitterRule??""],$"emitters.{emitterRule}");
        var targets=new JsonArray();bool evolvesPtxu=false;
        if(evo is JsonArray rows)foreach(var row in rows){
          var nm=(string?)row?["Name"];
          var items=(row?["Items"] as JsonArray)??new JsonArray();
          foreach(var it in items.OfType<JsonObject>()){
            // A missing or non-numeric EvolutionID becomes -1; out-of-range ids are shown as #id,
            // e.g. #3 when there are two evolutions.
            int eid=it["EvolutionID"] is JsonValue ev && ev.TryGetValue<double>(out var d)?(int)d:-1;
            string evolName=eid>=0&&eid<evs.Count?evs[eid]!:$"#{eid}";
            // evolvesPtxu becomes true as soon as any prop name starts with ptxu_.
            bool ptxuKf=nm!=null&&nm.StartsWith("ptxu_");evolvesPtxu|=ptxuKf;
            targets.Add(new JsonObject{["prop"]=nm,["evolution"]=evolName,
              ["isLod"]=it["IsLodEvolution"]?.DeepClone(),
              ["ptxuKeyframe"]=ptxuKf,
              ["blendMode"]=row?["BlendMode"]?.DeepClone(),
              ["keysAtEvo1"]=it["Keyframes"]?.DeepClone()});
          }}
        o.Add(new JsonObject{["event"]=$"{tag}/{i++}",
          ["evolvedTargets"]=targets,
          ["evolvesPtxuKeyframes"]=evolvesPtxu,
          ["emitterRule"]=emitterRule,["particleRule"]=particleRule,
          ["evolutions"]=new JsonArray(evs.Select(x=>(JsonNode?)JsonValue.Create(x)).ToArray()),
          ["evolvedKeyframeProps"]=evo?.DeepClone(),
          ["otherEvolutionFields"]=ptxuEvo,
          ["values"]=new JsonObject{
              ["LOD"]=evs.Contains("LOD")?$"0 at camera <= LodEvoDistanceMin ({n?["LodEvoDistanceMin"]}) m .. 1 at >= LodEvoDistanceMax ({n?["LodEvoDistanceMax"]}) m (game-side ramp; blend shape = calibration)":null,
              ["size"]=evs.Any(x=>x!.Equals("size",StringComparison.OrdinalIgnoreCase))?"bloodfx.dat SIZE_EVO of the row (see preview.play[].sizeEvo)":null,
              ["angle"]=evs.Contains("angle")?"set by the game from the hit angle (not in any data file; calibration)":null,
              ["blend"]="evolved keys are the value at evolution = 1; at evo e the prop = lerp(base, evolved, e) for BlendMode 1 (assumption, calibrate)"},
          ["appliesToPtxuKeyframes"]=((evo!=null&&evo.ToJsonString()!="null"&&evo.ToJsonString()!="[]")||ptxuEvo.Count>0)});
      }}
    return o;
  }
  /// <summary>
  /// The pattern is unanchored and case-insensitive, so any key containing a fragment matches; e.g.
  /// lod also matches LodEvoDistanceMin.
  /// </summary>
  static readonly Regex CalRx=new(@"emissive|superalpha|soft|camerabias|camerashrink|dampen|tblr|velscalar|spawnrate|oneshot|lod|sorttype|speedscalar|playbackrate|islit|lightingmode|directionalmult|ambientmult|blendset|shadertechnique|drawtype|wind|collision|zoom",RegexOptions.IgnoreCase|RegexOptions.Compiled);

  public static JsonObject CalibrationRaw(JsonObject jEff,JsonObject jEm,JsonObject jPa){
    // A matching key's whole value is copied and not searched further. Other keys are descended
    // into only when their value is an object, because arrays are not entered. Paths are
    // dot-joined from the rule root.
    JsonObject Pick(JsonObject root){var o=new JsonObject();void Scan(JsonNode? node,string path){
      switch(node){case JsonObject jo:
        foreach(var (k,v) in jo){var np=path.Length==0?k:path+"."+k;
          if(CalRx.IsMatch(k))o[np]=v?.DeepClone();else Scan(v,np);}
        break;}}
      Scan(root,"");return o;}
    var o=new JsonObject{["note"]="verbatim pack values matching the calibration list (emissive, lit/soft/superalpha, dampening, streaks, spawn, LOD, sort, speed, playbackRate y = keys[i][2] of m_playbackRateScalarKFP); paths are into effects/emitters/particles"};
    // Entries that are not objects are scanned as empty objects, giving an empty result.
    var fx=new JsonObject();foreach(var (t,n) in jEff){fx[t]=Pick(n as JsonObject??new JsonObject());}o["effects"]=fx;
    var em=new JsonObject();foreach(var (t,n) in jEm){em[t]=Pick(n as JsonObject??new JsonObject());}o["emitters"]=em;
    var pa=new JsonObject();foreach(var (t,n) in jPa){pa[t]=Pick(n as JsonObject??new JsonObject());}o["particles"]=pa;
    return o;}
}

// Stand-in for CodeWalker.Core's resource layer (RSC7 wrapper, hashes, resource lists). The wrapper is the real
// 16-byte RSC7 header + deflate; what it wraps is the stand-in's own serialisation of the resource objects (Rsc).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace CodeWalker.GameFiles
{
    public abstract class ResourceFileBase { }
    public abstract class ListBase<T> { public List<T> Data { get; set; } }
    public class ResourceSimpleArray<T> : ListBase<T> { }
    public class ResourcePointerArray64<T> { public T[] data_items { get; set; } }
    public class ResourcePointerList64<T> { public T[] data_items { get; set; } }
    public class ResourceSimpleList64_s<T> { public T[] data_items { get; set; } }

    public abstract class GameFile { public string Name { get; set; } }
    public interface PackedFile { void Load(byte[] data, RpfFileEntry entry); }

    public enum JenkHashInputEncoding { ASCII, UTF8 }

    public class JenkHash
    {
        // Jenkins one-at-a-time over the given bytes.
        public static uint GenHash(byte[] data)
        {
            uint h = 0;
            foreach (byte b in data) { h += b; h += h << 10; h ^= h >> 6; }
            h += h << 3; h ^= h >> 11; h += h << 15;
            return h;
        }
        public static uint GenHash(string text) => GenHash(text, JenkHashInputEncoding.UTF8);
        public static uint GenHash(string text, JenkHashInputEncoding encoding)
            => GenHash((encoding == JenkHashInputEncoding.ASCII ? Encoding.ASCII : Encoding.UTF8).GetBytes(text ?? ""));
    }

    public struct MetaHash
    {
        internal uint Hash;
        internal MetaHash(uint h) { Hash = h; }
        public static implicit operator uint(MetaHash h) => h.Hash;
        public static implicit operator MetaHash(uint v) => new MetaHash(v);
        public override string ToString() => Hash.ToString();
    }

    public class string_r
    {
        internal string Value;
        public static explicit operator string(string_r value) => value?.Value;
        public static explicit operator string_r(string value) => new string_r { Value = value };
        public override string ToString() => Value;
    }

    public class ResourceBuilder
    {
        internal const uint RSC7 = 0x37435352;

        public static byte[] Compress(byte[] data)
        {
            using var ms = new MemoryStream();
            using (var z = new DeflateStream(ms, CompressionLevel.Optimal, true)) z.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        // The whole RSC7 file in, the inflated resource data out.
        public static byte[] Decompress(byte[] data)
        {
            // Needs the whole file with its 16-byte RSC7 header and skips that header before
            // inflating. CodeWalker's Decompress instead inflates data whose header has already
            // been trimmed off.
            if (data == null || data.Length < 16 || BitConverter.ToUInt32(data, 0) != RSC7) throw new InvalidDataException("not an RSC7 resource");
            using var z = new DeflateStream(new MemoryStream(data, 16, data.Length - 16), CompressionMode.Decompress);
            using var o = new MemoryStream();
            z.CopyTo(o);
            return o.ToArray();
        }

        // The stand-in's header flags hold the sizes themselves: system flags = data size, graphics flags = 0.
        public static byte[] AddResourceHeader(RpfResourceFileEntry entry, byte[] data)
        {
            var o = new byte[16 + data.Length];
            BitConverter.GetBytes(RSC7).CopyTo(o, 0);
            BitConverter.GetBytes((uint)entry.Version).CopyTo(o, 4);
            BitConverter.GetBytes((uint)entry.SystemSize).CopyTo(o, 8);
            BitConverter.GetBytes((uint)entry.GraphicsSize).CopyTo(o, 12);
            data.CopyTo(o, 16);
            return o;
        }

        /// <summary>
        /// Ignores compress and gen9, so the result is always deflated behind an RSC7 header.
        /// CodeWalker's Build leaves the data uncompressed when compress is false.
        /// </summary>
        public static byte[] Build(ResourceFileBase fileBase, int version, bool compress = true, bool gen9 = false) => Rsc.Save(fileBase, version);
    }

    /// <summary>The stand-in's own resource serialisation: every field of the object graph, shared objects once.</summary>
    internal static class Rsc
    {
        public static byte[] Save(object root, int version)
        {
            var data = Write(root);
            var e = new RpfResourceFileEntry { Version = version, SystemSize = data.Length };
            return ResourceBuilder.AddResourceHeader(e, ResourceBuilder.Compress(data));
        }

        public static T Load<T>(byte[] data) where T : class
            => Read(data) as T ?? throw new InvalidDataException("the resource holds no " + typeof(T).Name);

        public static byte[] Write(object root)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            Put(w, typeof(object), root, new Dictionary<object, int>(ReferenceEqualityComparer.Instance), new Dictionary<Type, int>());
            return ms.ToArray();
        }

        public static object Read(byte[] data)
            => Get(new BinaryReader(new MemoryStream(data)), typeof(object), new List<object>(), new List<Type>());

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType) chain.Insert(0, b);
            return chain.SelectMany(b => b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => !f.IsNotSerialized).OrderBy(f => f.MetadataToken));
        }

        static void Put(BinaryWriter w, Type decl, object v, Dictionary<object, int> refs, Dictionary<Type, int> types)
        {
            if (decl.IsValueType) { Inline(w, decl, v, refs, types); return; }
            if (v == null) { w.Write(-1); return; }
            if (refs.TryGetValue(v, out int id)) { w.Write(id); return; }
            refs[v] = refs.Count;
            w.Write(-2);
            var t = v.GetType();
            if (types.TryGetValue(t, out int ti)) w.Write(ti);
            else { w.Write(types.Count); types[t] = types.Count; w.Write(t.AssemblyQualifiedName); }
            Inline(w, t, v, refs, types);
        }

        static void Inline(BinaryWriter w, Type t, object v, Dictionary<object, int> refs, Dictionary<Type, int> types)
        {
            if (t.IsEnum) { Inline(w, Enum.GetUnderlyingType(t), Convert.ChangeType(v, Enum.GetUnderlyingType(t)), refs, types); return; }
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Boolean: w.Write((bool)v); return;
                case TypeCode.Byte: w.Write((byte)v); return;
                case TypeCode.SByte: w.Write((sbyte)v); return;
                case TypeCode.Int16: w.Write((short)v); return;
                case TypeCode.UInt16: w.Write((ushort)v); return;
                case TypeCode.Int32: w.Write((int)v); return;
                case TypeCode.UInt32: w.Write((uint)v); return;
                case TypeCode.Int64: w.Write((long)v); return;
                case TypeCode.UInt64: w.Write((ulong)v); return;
                case TypeCode.Single: w.Write((float)v); return;
                case TypeCode.Double: w.Write((double)v); return;
                case TypeCode.Char: w.Write((char)v); return;
                case TypeCode.String: w.Write((string)v); return;
            }
            if (v is Array a) { w.Write(a.Length); foreach (var x in a) Put(w, t.GetElementType(), x, refs, types); return; }
            if (v is IDictionary d)
            {
                var ga = t.GetGenericArguments(); w.Write(d.Count);
                foreach (DictionaryEntry kv in d) { Put(w, ga[0], kv.Key, refs, types); Put(w, ga[1], kv.Value, refs, types); }
                return;
            }
            if (v is IList l) { w.Write(l.Count); foreach (var x in l) Put(w, t.GetGenericArguments()[0], x, refs, types); return; }
            foreach (var f in Fields(t)) Put(w, f.FieldType, f.GetValue(v), refs, types);
        }

        static object Get(BinaryReader r, Type decl, List<object> refs, List<Type> types)
        {
            if (decl.IsValueType) return Inline(r, decl, refs, types, -1);
            int id = r.ReadInt32();
            if (id == -1) return null;
            if (id >= 0) return refs[id];
            int ti = r.ReadInt32();
            if (ti == types.Count) types.Add(Type.GetType(r.ReadString(), an => Assembly.Load(an.Name), null, true));   // any version of the named assemblies
            int slot = refs.Count; refs.Add(null);
            return Inline(r, types[ti], refs, types, slot);
        }

        static object Inline(BinaryReader r, Type t, List<object> refs, List<Type> types, int slot)
        {
            object Keep(object o) { if (slot >= 0) refs[slot] = o; return o; }
            if (t.IsEnum) return Keep(Enum.ToObject(t, Inline(r, Enum.GetUnderlyingType(t), refs, types, -1)));
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Boolean: return r.ReadBoolean();
                case TypeCode.Byte: return r.ReadByte();
                case TypeCode.SByte: return r.ReadSByte();
                case TypeCode.Int16: return r.ReadInt16();
                case TypeCode.UInt16: return r.ReadUInt16();
                case TypeCode.Int32: return r.ReadInt32();
                case TypeCode.UInt32: return r.ReadUInt32();
                case TypeCode.Int64: return r.ReadInt64();
                case TypeCode.UInt64: return r.ReadUInt64();
                case TypeCode.Single: return r.ReadSingle();
                case TypeCode.Double: return r.ReadDouble();
                case TypeCode.Char: return r.ReadChar();
                case TypeCode.String: return Keep(r.ReadString());
            }
            if (t.IsArray)
            {
                var a = (Array)Keep(Array.CreateInstance(t.GetElementType(), r.ReadInt32()));
                for (int i = 0; i < a.Length; i++) a.SetValue(Get(r, t.GetElementType(), refs, types), i);
                return a;
            }
            if (typeof(IDictionary).IsAssignableFrom(t))
            {
                var d = (IDictionary)Keep(Activator.CreateInstance(t)); var ga = t.GetGenericArguments();
                for (int i = 0, n = r.ReadInt32(); i < n; i++) { var k = Get(r, ga[0], refs, types); d[k] = Get(r, ga[1], refs, types); }
                return d;
            }
            if (typeof(IList).IsAssignableFrom(t))
            {
                var l = (IList)Keep(Activator.CreateInstance(t));
                for (int i = 0, n = r.ReadInt32(); i < n; i++) l.Add(Get(r, t.GetGenericArguments()[0], refs, types));
                return l;
            }
            var o = Keep(RuntimeHelpers.GetUninitializedObject(t));
            foreach (var f in Fields(t)) f.SetValue(o, Get(r, f.FieldType, refs, types));
            return o;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SpellBrigadeTrinkets.Core;
using UnityEngine;

namespace SpellBrigadeTrinkets.Game
{
    /// <summary>
    /// Loads the 3D stand-ins for the trinkets, which replace the glowing orbs when <see cref="ModConfig.UseModels"/> is
    /// on. A model is a Wavefront OBJ (<c>Models/*.obj</c>) plus a little PNG texture, both embedded as resources.
    ///
    /// <para>Loaded from bytes rather than from an asset bundle, so nothing but the embedded files is needed.</para>
    /// </summary>
    internal static class Models
    {
        /// <summary>
        /// A kind maps to null once its load has failed or it has no file, so a failed model is not
        /// retried on every call.
        /// </summary>
        private static readonly Dictionary<TrinketKind, Model> Cache = new Dictionary<TrinketKind, Model>();

        /// <summary>The shader the models are drawn with, looked up once by <see cref="Shader()"/>.</summary>
        private static Shader _shader;

        /// <summary>
        /// Remembers that the search ran, so a failed lookup is not repeated for each model.
        /// </summary>
        private static bool _shaderSearched;

        private static string FileOf(TrinketKind kind)
        {
            switch (kind)
            {
                case TrinketKind.SwiftFeather: return "feather";
                case TrinketKind.HasteRune: return "rune";
                case TrinketKind.GiantCap: return "cap";
                case TrinketKind.LuckyClover: return "clover";
                case TrinketKind.GoldPouch: return "pouch";
                case TrinketKind.JackpotCoin: return "coin";
                case TrinketKind.ManaSpring: return "spring";
                case TrinketKind.WardCharm: return "ward";
                default: return null;
            }
        }

        /// <summary>The model for a kind, or null when <see cref="ModConfig.UseModels"/> is off or the model could not be
        /// loaded (the orb is used then). A null is also what makes an unknown kind fall back to an orb.</summary>
        public static Model Get(TrinketKind kind)
        {
            if (!ModConfig.UseModels.Value) return null;
            // A cached null is returned as is. A cached model whose mesh the engine has already
            // collected is loaded again.
            if (Cache.TryGetValue(kind, out var cached) && (cached == null || cached.Mesh != null && !cached.Mesh.WasCollected))
                return cached;
            Model loaded = null;
            var file = FileOf(kind);
            if (file != null)
            {
                try { loaded = Load(file); }
                catch (Exception e) { ModLog.WarnOnce("model-" + file, $"The {file} model could not be loaded ({e.GetType().Name}: {e.Message}); the orb is used instead."); }
            }
            // Null is stored too, which is what makes the failure stick.
            Cache[kind] = loaded;
            return loaded;
        }

        /// <summary>
        /// Returns null rather than throwing when the resource is not embedded, so a missing model
        /// falls back to the orb.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using (var s = typeof(Models).Assembly.GetManifestResourceStream("SpellBrigadeTrinkets.Models." + name))
            {
                if (s == null) return null;
                using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
            }
        }

        /// <summary>Loads one model from its two embedded files. Returns null if either is missing or no shader is found;
        /// throws if the texture does not decode.</summary>
        private static Model Load(string file)
        {
            var objBytes = Resource(file + ".obj");
            var pngBytes = Resource(file + ".png");
            if (objBytes == null || pngBytes == null) return null;
            var shader = Shader();
            if (shader == null) return null;

            var (mesh, vertices, uvs, triangles) = BuildMesh(Encoding.UTF8.GetString(objBytes), file);

            // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the PNG.
            // Mipmaps are on.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!ImageConversion.LoadImage(tex, pngBytes)) throw new InvalidDataException(file + ".png did not decode");
            tex.name = "SpellBrigadeTrinkets." + file;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 2;
            // Keeps the texture out of scene unloads, because the cache holds on to it across
            // scenes.
            tex.hideFlags = HideFlags.HideAndDontSave;

            var material = new Material(shader) { name = "SpellBrigadeTrinkets." + file };
            material.hideFlags = HideFlags.HideAndDontSave;
            material.SetTexture("_MainTex", tex);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            // One past the Transparent queue (3000), so the models draw after the game's default
            // transparent geometry.
            material.renderQueue = 3001;
            ModLog.Info($"Loaded the {file} model ({mesh.vertexCount} vertices, {tex.width}px texture, shader '{shader.name}').");

            float pitch;
            switch (file)
            {
                case "spring": pitch = 55f; break;
                case "pouch": pitch = 30f; break;
                default: pitch = 0f; break;
            }
            return new Model { Mesh = mesh, Material = material, Vertices = vertices, Uvs = uvs, Triangles = triangles, Pitch = pitch };
        }

        /// <summary>The first of the game's built-in unlit shaders that can be found. Searched for only once.</summary>
        private static Shader Shader()
        {
            if (_shader != null || _shaderSearched) return _shader;
            _shaderSearched = true;

            foreach (var name in new[] { "UI/Default", "Sprites/Default" })
            {
                var s = UnityEngine.Shader.Find(name);
                if (s != null) return _shader = s;
            }
            ModLog.WarnOnce("model-shader", "No shader found for the trinket models; orbs are used instead."); return null;
        }

        /// <summary>Reads the subset of OBJ we actually write: 'v', 'vt', 'f' (with n-gons fan-triangulated). No normals,
        /// no materials. The mesh is centred and scaled to one unit of size. A malformed number throws.</summary>
        private static (Mesh mesh, Vector3[] vertices, Vector2[] uvs, int[] triangles) BuildMesh(string text, string name)
        {
            var positions = new List<Vector3>();
            var texcoords = new List<Vector2>();
            var outV = new List<Vector3>();
            var outUv = new List<Vector2>();
            var outTri = new List<int>();
            var map = new Dictionary<(int, int), int>();
            var inv = CultureInfo.InvariantCulture;
            // Trim below strips a trailing '\r', so CRLF files parse too.
            foreach (var raw in text.Split('\n'))
            {
                var t = raw.Trim();
                var parts = t.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                // Lines with too few fields, and any other keyword, are skipped silently.
                if (parts[0] == "v" && parts.Length >= 4)
                    // OBJ is right-handed and the game left-handed, so the X axis has to be mirrored - and mirroring
                    // flips which way round a triangle is, so the triangles flip with it. Get this wrong and every model
                    // renders inside out, since back faces are culled.
                    positions.Add(new Vector3(-float.Parse(parts[1], inv), float.Parse(parts[2], inv), float.Parse(parts[3], inv)));
                else if (parts[0] == "vt" && parts.Length >= 3)
                    texcoords.Add(new Vector2(float.Parse(parts[1], inv), float.Parse(parts[2], inv)));
                else if (parts[0] == "f" && parts.Length >= 4)
                {
                    var face = new int[parts.Length - 1];
                    for (var i = 1; i < parts.Length; i++)
                    {
                        // A corner may be "v", "v/vt" or "v//vn". The normal index is ignored, and
                        // an empty vt field means no UV.
                        var f = parts[i].Split('/');
                        // OBJ indices start at 1. An index past the lists throws, and Get catches
                        // that as a failed load.
                        var vi = int.Parse(f[0], inv) - 1;
                        var ti = f.Length > 1 && f[1].Length > 0 ? int.Parse(f[1], inv) - 1 : -1;
                        // The same (position, uv) pair reuses one vertex. A position used with two
                        // UVs becomes two vertices, which keeps texture seams sharp.
                        if (!map.TryGetValue((vi, ti), out var idx))
                        {
                            idx = outV.Count; map[(vi, ti)] = idx;
                            outV.Add(positions[vi]);
                            outUv.Add(ti >= 0 ? texcoords[ti] : Vector2.zero);
                        }
                        face[i - 1] = idx;
                    }
                    // Triangle fan - the meshes are convex, so this is exact.
                    for (var i = 1; i + 1 < face.Length; i++)
                    {
                        // Corners are taken as 0, i+1, i to reverse the winding after the X
                        // mirror. A quad 0,1,2,3 becomes (0,2,1) and (0,3,2).
                        outTri.Add(face[0]); outTri.Add(face[i + 1]); outTri.Add(face[i]);
                    }
                }
            }

            // Centre on the origin, scaling so the longest side is one unit.
            var lo = Vector3.positiveInfinity; var hi = Vector3.negativeInfinity;
            // With no vertices this never runs and the centre is NaN, but there is then nothing to
            // move.
            foreach (var p in outV) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            var centre = (lo + hi) * 0.5f;
            var size = hi - lo;
            // The 0.0001 floor avoids dividing by zero for a flat or single-point mesh. A 2 x 0.5
            // x 1 box gets scale 0.5, so its longest side becomes 1.
            var scale = 1f / Mathf.Max(0.0001f, Mathf.Max(size.x, Mathf.Max(size.y, size.z)));
            var colours = new Color[outV.Count];
            var vertices = new Vector3[outV.Count];
            for (var i = 0; i < outV.Count; i++)
            {
                vertices[i] = (outV[i] - centre) * scale;
                // White leaves the texture untinted until a pickup writes its own colours.
                colours[i] = Color.white;
            }

            var mesh = new Mesh { name = "SpellBrigadeTrinkets." + name, hideFlags = HideFlags.HideAndDontSave };
            // Past 65,535 vertices a 16-bit index buffer would truncate the model.
            if (outV.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // Vertices go in before triangles, because triangle indices are checked against the
            // vertex count already set.
            mesh.vertices = vertices;
            mesh.uv = outUv.ToArray();
            mesh.colors = colours;
            mesh.triangles = outTri.ToArray();
            mesh.RecalculateBounds();
            // The UV and triangle arrays are fresh copies, separate from the ones handed to the
            // mesh.
            return (mesh, vertices, outUv.ToArray(), outTri.ToArray());
        }

        /// <summary>One loaded model: the mesh, the material, and the same data kept on the CPU for new instances and
        /// the sorter.</summary>
        public sealed class Model
        {
            public Mesh Mesh;
            public Material Material;
            public Vector3[] Vertices;
            public Vector2[] Uvs;
            public int[] Triangles;

            /// <summary>Extra pitch in degrees each pickup of this model wears (the spring and the pouch are tilted
            /// further).</summary>
            public float Pitch;

            /// <summary>Makes a fresh mesh + material for one pickup to own, so changing one pickup's colours does not
            /// tint the others.</summary>
            public (Mesh mesh, Material material) NewInstance()
            {
                // Each pickup gets its own mesh, because the sorter rewrites triangle order per
                // mesh and colours are set per pickup.
                var mesh = new Mesh { name = Mesh.name, hideFlags = HideFlags.HideAndDontSave };
                mesh.vertices = Vertices;
                mesh.uv = Uvs;
                var colours = new Color[Vertices.Length];
                for (var i = 0; i < colours.Length; i++) colours[i] = Color.white;
                mesh.colors = colours;
                mesh.triangles = Triangles;
                mesh.RecalculateBounds();
                // Copies the shader, texture and render queue. The texture itself stays shared.
                var mat = new Material(Material) { name = Material.name };
                mat.hideFlags = HideFlags.HideAndDontSave;
                return (mesh, mat);
            }
        }

        /// <summary>Writes one model's triangles back to front for a view direction, so translucent faces blend in depth
        /// order. A re-sort happens at most about 20 times a second, only once the view direction has moved, and at most
        /// once per frame.</summary>
        public sealed class Sorter
        {
            /// <summary>
            /// Centres are in the model's normalised space, so viewDir is compared in that same
            /// space.
            /// </summary>
            private readonly Vector3[] _centres;
            private readonly int[] _source;
            private readonly int[] _order;
            private readonly float[] _keys;
            /// <summary>
            /// Allocated once and refilled on every sort to avoid a new index array each time.
            /// </summary>
            private readonly Il2CppStructArray<int> _sorted;

            private float _nextSort;
            private Vector3 _lastDir;
            private const float SortSeconds = 1f / 20f; // ~20Hz
            private const float TurnSq = 0.0025f;       // view direction moved by 0.05, about 3 degrees

            public Sorter(Model m)
            {
                _source = m.Triangles;
                var count = _source.Length / 3;
                _centres = new Vector3[count];
                _order = new int[count];
                _keys = new float[count];
                _sorted = new Il2CppStructArray<int>(_source.Length);
                for (var t = 0; t < count; t++)
                    _centres[t] = (m.Vertices[_source[t * 3]] + m.Vertices[_source[t * 3 + 1]] + m.Vertices[_source[t * 3 + 2]]) / 3f;
            }

            /// <summary>Re-sorts <paramref name="mesh"/>'s triangles as seen from <paramref name="viewDir"/>. Cheap to call
            /// every frame: it does nothing until the sort is due and the view has turned, and at most one sort runs per
            /// frame across all sorters.</summary>
            public void Apply(Mesh mesh, Vector3 viewDir, float now)
            {
                // _lastDir starts at zero, so the first call with a unit direction always sorts.
                if (now < _nextSort || (viewDir - _lastDir).sqrMagnitude < TurnSq) return;
                var frame = Time.frameCount;
                if (frame != _dueFrame) { _dueFrame = frame; _oldestDueBefore = _oldestDue; _oldestDue = float.MaxValue; }
                // _sortFrame is static, so only one sorter across all pickups sorts per frame, and a
                // sorter due later than one turned away last frame waits too, so the pickups updated
                // first cannot take every frame. The others note when they fell due, keep their
                // timers and try again next frame.
                if (frame == _sortFrame || _nextSort > _oldestDueBefore) { _oldestDue = Mathf.Min(_oldestDue, _nextSort); return; }
                _sortFrame = frame;
                _nextSort = now + SortSeconds;
                _lastDir = viewDir;
                for (var t = 0; t < _order.Length; t++)
                {
                    _order[t] = t;
                    // Negated so Array.Sort ASCENDING gives FURTHEST FIRST (the first drawn is the farthest).
                    _keys[t] = -Vector3.Dot(_centres[t], viewDir);
                }
                // Sorts the keys and the triangle indices together. Triangles at equal depth keep
                // no fixed order.
                Array.Sort(_keys, _order);
                for (var t = 0; t < _order.Length; t++)
                {
                    var from = _order[t] * 3;
                    _sorted[t * 3] = _source[from];
                    _sorted[t * 3 + 1] = _source[from + 1];
                    _sorted[t * 3 + 2] = _source[from + 2];
                }
                mesh.triangles = _sorted;
            }

            private static int _sortFrame = -1;

            /// <summary>The earliest due time among the sorters turned away in frame <see cref="_dueFrame"/>, and the
            /// same for the frame before it.</summary>
            private static float _oldestDue = float.MaxValue, _oldestDueBefore = float.MaxValue;
            private static int _dueFrame = -1;
        }
    }
}

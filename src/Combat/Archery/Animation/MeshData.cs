/*
 * Captures a mesh's vertex channels and per-submesh triangle indices, either by copying the arrays
 * of a readable mesh or by reading its GPU buffers back asynchronously. The GPU path records the
 * attribute layout, per-stream strides and attribute offsets, then requests one readback per
 * vertex stream plus one for the index buffer. The last callback to finish decodes the raw bytes
 * into the same channel arrays the CPU path fills. Rebuild writes those raw streams into a new
 * mesh with fewer triangles, so it needs data from the GPU path, the only one that sets layout,
 * strides and Streams.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace BetterTweaks.Combat.Archery.Animation
{
	/// <summary>
	/// Vertex channels and triangle lists of a mesh, indexed like the mesh itself. Absent channels
	/// are empty arrays. Data read back from the GPU keeps the raw vertex Streams, so Rebuild can make
	/// a copy without a readable source.
	/// </summary>
	internal sealed class MeshData
	{
		internal Vector3[] Positions;
		internal int[][] Submeshes;
		internal Vector3[] Normals;
		internal Vector4[] Tangents;
		internal Vector2[] Uv;
		internal Color32[] Colors;
		internal byte[][] Streams;
		/// <summary>
		/// One descriptor per attribute in the mesh's order; Decode pairs entry a with offsets[a].
		/// </summary>
		private VertexAttributeDescriptor[] layout;
		private int[] strides;

		internal static MeshData FromCpu(Mesh mesh) => new MeshData
		{
			Positions = mesh.vertices, Normals = mesh.normals, Tangents = mesh.tangents, Uv = mesh.uv, Colors = mesh.colors32,
			Submeshes = Enumerable.Range(0, mesh.subMeshCount).Select(mesh.GetTriangles).ToArray()
		};

		/// <summary>
		/// Reads every vertex stream and the index buffer back from the GPU; done later receives the
		/// data, or null when any read fails.
		/// </summary>
		internal static void FromGpu(Mesh mesh, Action<MeshData> done)
		{
			List<GraphicsBuffer> buffers = new List<GraphicsBuffer>();
			MeshData data; int[] offsets; SubMeshDescriptor[] parts; bool wide;
			try
			{
				// Raw access makes the buffers readable; the index buffer is read last.
				mesh.vertexBufferTarget |= GraphicsBuffer.Target.Raw; mesh.indexBufferTarget |= GraphicsBuffer.Target.Raw;
				data = new MeshData { layout = mesh.GetVertexAttributes(), Streams = new byte[mesh.vertexBufferCount][] };
				// Bytes per vertex in each stream, so vertex v of stream s starts at v *
				// strides[s].
				data.strides = Enumerable.Range(0, data.Streams.Length).Select(mesh.GetVertexBufferStride).ToArray();
				offsets = data.layout.Select(a => mesh.GetVertexAttributeOffset(a.attribute)).ToArray();
				parts = Enumerable.Range(0, mesh.subMeshCount).Select(i => mesh.GetSubMesh(i)).ToArray();
				wide = mesh.indexFormat == IndexFormat.UInt32;
				// Buffer i is vertex stream i and the last entry is the index buffer; the readback
				// callback tells them apart by comparing its index with Streams.Length.
				for (int i = 0; i < data.Streams.Length; i++) buffers.Add(mesh.GetVertexBuffer(i));
				buffers.Add(mesh.GetIndexBuffer());
			}
			catch (Exception)
			{
				// Buffers fetched before the failure are released here, and done gets null right
				// away instead of from a callback.
				foreach (GraphicsBuffer buffer in buffers) buffer?.Dispose();
				done(null); return;
			}
			// The vertex count is taken now for Decode; left counts outstanding readbacks so only
			// the last callback decodes, and any failed read makes the whole result null.
			int count = mesh.vertexCount, left = buffers.Count; bool failed = false; byte[] indices = null;
			for (int i = 0; i < buffers.Count; i++)
			{
				// A copy per iteration, because the lambda would otherwise capture the loop
				// variable itself and see its final value.
				int index = i;
				AsyncGPUReadback.Request(buffers[index], request =>
				{
					// Each buffer is disposed in its own callback, whether or not its read failed.
					buffers[index].Dispose();
					if (request.hasError) failed = true;
					else if (index < data.Streams.Length) data.Streams[index] = request.GetData<byte>().ToArray();
					else indices = request.GetData<byte>().ToArray();
					if (--left > 0) return;
					done(failed ? null : data.Decode(count, offsets, parts, wide, indices));
				});
			}
		}

		private MeshData Decode(int count, int[] offsets, SubMeshDescriptor[] parts, bool wide, byte[] indices)
		{
			Vector4[] Channel(VertexAttribute attribute)
			{
				// An attribute missing from the layout yields an empty array, matching what
				// FromCpu gets for an absent channel.
				int a = Array.FindIndex(layout, d => d.attribute == attribute);
				if (a < 0) return new Vector4[0];
				VertexAttributeDescriptor d = layout[a]; byte[] bytes = Streams[d.stream]; int size = Size(d.format);
				Vector4[] result = new Vector4[count]; float[] c = new float[4];
				for (int v = 0; v < count; v++)
				{
					// Components past the attribute's dimension read as 0. Example: for a Float32
					// position with stride 32 and offset 0, vertex 2's y is read at 2 * 32 + 0 + 1
					// * 4 = 68.
					for (int k = 0; k < 4; k++) c[k] = k < d.dimension ? Value(bytes, v * strides[d.stream] + offsets[a] + k * size, d.format) : 0f;
					result[v] = new Vector4(c[0], c[1], c[2], c[3]);
				}
				return result;
			}
			Positions = Channel(VertexAttribute.Position).Select(p => (Vector3)p).ToArray();
			Normals = Channel(VertexAttribute.Normal).Select(n => (Vector3)n).ToArray();
			Tangents = Channel(VertexAttribute.Tangent);
			Uv = Channel(VertexAttribute.TexCoord0).Select(t => new Vector2(t.x, t.y)).ToArray();
			// Colors go through 0..1 floats and back to bytes, so a UNorm8 value of 200 becomes
			// 200 / 255 and returns as 200; float colors outside 0..1 are clamped.
			Colors = Channel(VertexAttribute.Color).Select(c => new Color32(Byte(c.x), Byte(c.y), Byte(c.z), Byte(c.w))).ToArray();
			// Indices are read from the byte copy at indexStart, 4 or 2 bytes each, and get
			// baseVertex added; for example, with 16-bit indices an indexStart of 6 begins at byte
			// 12.
			Submeshes = parts.Select(p => Enumerable.Range(p.indexStart, p.indexCount)
				.Select(i => p.baseVertex + (wide ? BitConverter.ToInt32(indices, i * 4) : BitConverter.ToUInt16(indices, i * 2))).ToArray()).ToArray();
			return this;
		}

		private static byte Byte(float value) => (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);
		/// <summary>
		/// Bytes per component; UInt and SInt formats get a size here, but Value throws
		/// NotSupportedException for them.
		/// </summary>
		private static int Size(VertexAttributeFormat format) =>
			format == VertexAttributeFormat.Float32 || format == VertexAttributeFormat.UInt32 || format == VertexAttributeFormat.SInt32 ? 4 :
			format == VertexAttributeFormat.UNorm8 || format == VertexAttributeFormat.SNorm8 || format == VertexAttributeFormat.UInt8 || format == VertexAttributeFormat.SInt8 ? 1 : 2;
		/// <summary>
		/// Norm formats divide by their largest magnitude; the signed ones are clamped at -1
		/// because their most negative value, such as -128 / 127, falls just below it.
		/// </summary>
		private static float Value(byte[] bytes, int at, VertexAttributeFormat format) => format switch
		{
			VertexAttributeFormat.Float32 => BitConverter.ToSingle(bytes, at),
			VertexAttributeFormat.Float16 => Mathf.HalfToFloat(BitConverter.ToUInt16(bytes, at)),
			VertexAttributeFormat.UNorm8 => bytes[at] / 255f,
			VertexAttributeFormat.SNorm8 => Mathf.Max((sbyte)bytes[at] / 127f, -1f),
			VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(bytes, at) / 65535f,
			VertexAttributeFormat.SNorm16 => Mathf.Max(BitConverter.ToInt16(bytes, at) / 32767f, -1f),
			_ => throw new NotSupportedException("Vertex format " + format)
		};

		/// <summary>
		/// A copy of source from the raw streams, without the triangles that use a removed vertex,
		/// keeping the source bounds. One vertex decides, as every triangle lies in one part.
		/// </summary>
		internal Mesh Rebuild(Mesh source, HashSet<int> removedVertices)
		{
			int count = source.vertexCount;
			Mesh copy = new Mesh { name = source.name + "_unstrung" };
			// The copy reuses the captured layout and stream bytes, so source must be the mesh
			// they came from, with the same vertex count.
			copy.SetVertexBufferParams(count, layout);
			for (int s = 0; s < Streams.Length; s++) copy.SetVertexBufferData(Streams[s], 0, 0, count * strides[s], s);
			// Triangles are tested three indices at a time by their first vertex; the indices
			// already include baseVertex, so the new submeshes need none.
			int[][] kept = Submeshes.Select(t => Enumerable.Range(0, t.Length / 3).Where(k => !removedVertices.Contains(t[k * 3]))
				.SelectMany(k => new[] { t[k * 3], t[k * 3 + 1], t[k * 3 + 2] }).ToArray()).ToArray();
			int[] all = kept.SelectMany(t => t).ToArray();
			// All kept triangles go into one 32-bit index buffer in submesh order, whatever the
			// source's index format.
			copy.SetIndexBufferParams(all.Length, IndexFormat.UInt32);
			copy.SetIndexBufferData(all, 0, 0, all.Length);
			copy.subMeshCount = kept.Length;
			// Each submesh starts where the previous one ended: kept lengths 6 and 3 give
			// descriptors (0, 6) and (6, 3).
			for (int i = 0, start = 0; i < kept.Length; start += kept[i].Length, i++) copy.SetSubMesh(i, new SubMeshDescriptor(start, kept[i].Length));
			copy.bounds = source.bounds;
			return copy;
		}
	}
}

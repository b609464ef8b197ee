/*
 * Replaces a bow mesh's string with two separately rendered halves that bend toward a moving apex.
 * Install binds a draw driver and attaches one component per mesh filter. Attach finds the string
 * once per shared mesh through Build, either at once from CPU data or later from a GPU readback,
 * and Apply swaps in the unstrung mesh and creates the halves. Each LateUpdate then reads the draw
 * state and asks EvaluateApex for the apex in bow-local space. It places both halves through Bend,
 * passes the apex to the driver for the arrow, and plays string sounds on draw, full tension and
 * release.
 */
using System;
using System.Collections.Generic;
using BetterTweaks.Combat.Archery.Animation.Audio;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BetterTweaks.Combat.Archery.Animation
{
	// Valheim's bow has no string bone, so translating vertices attached to the stave stretches both. Build a separate
	// unstrung bow and two endpoint-anchored halves: each endpoint stays on its stave while the pulled apex moves.
	[DefaultExecutionOrder(1000)]
	internal sealed class BowStringVisual : MonoBehaviour
	{
		// Valheim's bow is about 1 m; above this a nock or off-string fitting would make halves vanish.
		private const float MaxThickness = 0.05f;
		/// <summary>
		/// A candidate strand must span at least this fraction of the widest connected part, e.g.
		/// 0.6 m when the widest part is 1 m long.
		/// </summary>
		private const float MinSpan = 0.6f;
		// Deliberately not exposed as user configuration: equipment visual feedback follows the draw animation.

		internal const float VibrationFrequency = 30f;
		internal const float VibrationDecay = 20f;
		/// <summary>
		/// At 30 Hz over 0.22 s the twang makes about 6.6 swings, while its envelope exp(-20 t)
		/// falls to about 0.012 of the start.
		/// </summary>
		internal const float VibrationDuration = 0.22f;

		/// <summary>
		/// Shared by every instance and keyed by the source mesh; a stored null records that the
		/// mesh was examined and holds no string, so it is not searched again.
		/// </summary>
		private static readonly Dictionary<Mesh, Cut> Cuts = new Dictionary<Mesh, Cut>();
		/// <summary>
		/// Visuals attached while their mesh's GPU readback is pending; a key present here means a
		/// readback was already requested, so later attaches only join the list.
		/// </summary>
		private static readonly Dictionary<Mesh, List<BowStringVisual>> Waiting = new Dictionary<Mesh, List<BowStringVisual>>();
		// When set, a release does not start the twang vibration.
		internal static bool SuppressTwang = false;

		/// <summary>
		/// String geometry found in one source mesh, in that mesh's local space, plus the two
		/// meshes built from it.
		/// </summary>
		internal sealed class Cut
		{
			/// <summary>
			/// Copy of the source mesh without the string triangles, swapped into the filter while
			/// the visual is active.
			/// </summary>
			internal Mesh Bow;
			/// <summary>
			/// The whole string strand, moved so the lower end sits at the origin and turned so the
			/// string axis points along local up; both halves render this mesh.
			/// </summary>
			internal Mesh Half;
			internal Vector3 Lower;
			internal Vector3 Upper;
			/// <summary>
			/// Rest position of the apex, halfway between Lower and Upper.
			/// </summary>
			internal Vector3 Middle;
			internal Vector3 Grip;
			/// <summary>
			/// Unit direction from the nearest non-string vertex toward the string, perpendicular
			/// to Axis; pulling moves the apex along it.
			/// </summary>
			internal Vector3 Away;
			internal Vector3 Axis;
			/// <summary>
			/// Axis cross Away, the sideways bend direction used when there is no driver.
			/// </summary>
			internal Vector3 Lateral;
			/// <summary>
			/// Distance between the endpoints; Place divides by it, so a half spanning Length/2 is
			/// drawn at half scale.
			/// </summary>
			internal float Length;
			/// <summary>
			/// Index of the first submesh with a string vertex, which picks the halves' material.
			/// </summary>
			internal int Material;
		}

		/// <summary>
		/// Null until the string is found; while it is null, LateUpdate does nothing beyond the
		/// enabled check.
		/// </summary>
		internal Cut cut;
		internal Transform lower;
		internal Transform upper;
		/// <summary>
		/// originalMesh is the mesh the filter had on attach, and RestoreVanilla puts it back.
		/// </summary>
		private MeshFilter filter; private Mesh originalMesh;
		private MeshRenderer source;
		internal Transform hand;
		/// <summary>
		/// Hash of the animator's draw bool parameter, or 0 when there is none; read only when
		/// there is no driver.
		/// </summary>
		internal int drawState;
		private Animator animator;
		internal BowDrawDriver driver;
		private bool audioStateKnown;
		/// <summary>
		/// Draw state from the last EvaluateApex call; LateUpdate compares against it to detect
		/// draw start and release.
		/// </summary>
		private bool wasDrawing;
		/// <summary>
		/// Time.time before which another draw-start sound is not played.
		/// </summary>
		private float nextDrawSound;
		private float currentPull, lastPull, vibrationAmplitude;
		/// <summary>
		/// Starts past VibrationDuration, so no twang runs before the first release.
		/// </summary>
		private float vibrationTime = 999f;
		private bool playedFullTensionSound;

		internal static void Install(VisEquipment equipment, int itemHash, GameObject instance)
		{
			ItemDrop.ItemData.SharedData shared = Shared(itemHash);
			if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Bow || equipment.m_rightHand == null) return;

			Animator animator = equipment.GetComponentInChildren<Animator>();
			if (animator == null) return;
			// The draw state name's hash is used only if the attack is a bow draw that names one.
			// It is then kept only when the animator has a bool parameter with that hash, so
			// GetBool is never asked for a missing or wrongly typed parameter.
			int parameter = shared.m_attack != null && shared.m_attack.m_bowDraw &&
				!string.IsNullOrEmpty(shared.m_attack.m_drawAnimationState) ? Animator.StringToHash(shared.m_attack.m_drawAnimationState) : 0;
			if (parameter != 0)
			{
				bool hasBoolParameter = false;
				foreach (AnimatorControllerParameter candidate in animator.parameters)
					if (candidate.nameHash == parameter && candidate.type == AnimatorControllerParameterType.Bool) { hasBoolParameter = true; break; }
				if (!hasBoolParameter) parameter = 0;
			}

			MeshFilter[] filters = instance.GetComponentsInChildren<MeshFilter>(true);
			Humanoid owner = equipment.GetComponentInParent<Humanoid>();
			// One driver per owning Humanoid, reused if present; without a Humanoid owner the
			// visuals fall back to the animator parameter.
			BowDrawDriver driver = owner ? owner.GetComponent<BowDrawDriver>() ?? owner.gameObject.AddComponent<BowDrawDriver>() : null;
			if (driver) driver.Bind(owner, animator, equipment.m_bodyModel, equipment.m_rightHand, instance, parameter, itemHash);
			// Every mesh filter under the item is tried, inactive ones included; Attach returns
			// null for meshes without a string.
			foreach (MeshFilter filter in filters)
			{
				BowStringVisual visual = Attach(filter);
				if (visual != null)
				{
					visual.animator = animator;
					visual.hand = equipment.m_rightHand;
					visual.drawState = parameter;
					visual.driver = driver;
					if (driver) driver.RegisterString(visual);
				}
			}
		}

		/// <summary>
		/// Looks the item prefab up in ObjectDB; returns null when the database, prefab or ItemDrop
		/// is missing.
		/// </summary>
		private static ItemDrop.ItemData.SharedData Shared(int itemHash)
		{ GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(itemHash); ItemDrop item = prefab == null ? null : prefab.GetComponent<ItemDrop>(); return item == null ? null : item.m_itemData.m_shared; }

		internal static BowStringVisual Attach(MeshFilter filter)
		{
			MeshRenderer renderer = filter == null ? null : filter.GetComponent<MeshRenderer>();
			Mesh mesh = filter == null ? null : filter.sharedMesh;
			if (renderer == null || mesh == null || renderer.sharedMaterials.Length == 0) return null;

			Cut ready;
			// A cached null cut means no string, so no component is added.
			if (Cuts.TryGetValue(mesh, out ready))
				return ready == null ? null : Add(filter, renderer).Apply(ready);
			if (mesh.isReadable)
			{
				// Readable meshes are cut at once from CPU data, and the result is cached whether
				// or not a string was found.
				ready = Cuts[mesh] = Build(mesh, MeshData.FromCpu(mesh));
				if (ready == null) BowAimAnimation.Log.LogInfo("No bowstring geometry found in mesh " + mesh.name + ".");
				return ready == null ? null : Add(filter, renderer).Apply(ready);
			}

			// The game reuses decoded item meshes but does not always keep CPU positions. Attach immediately for a
			// graceful fallback; the GPU copy adds the halves once it is read back.
			BowStringVisual waiting = Add(filter, renderer);
			List<BowStringVisual> queue;
			if (Waiting.TryGetValue(mesh, out queue)) queue.Add(waiting);
			else
			{
				Waiting[mesh] = new List<BowStringVisual> { waiting };
				// Only the first waiter for a mesh starts the readback; Ready then serves every
				// visual queued by that time.
				MeshData.FromGpu(mesh, delegate(MeshData data) { Ready(mesh, data); });
			}
			return waiting;
		}

		/// <summary>
		/// Caches the readback result, treating missing data as no string, and settles the queue.
		/// Without a string, each waiting component is destroyed and the untouched original mesh
		/// stays; otherwise each component gets the cut.
		/// </summary>
		private static void Ready(Mesh mesh, MeshData data)
		{
			Cut ready = Cuts[mesh] = data == null ? null : Build(mesh, data);
			if (ready == null) BowAimAnimation.Log.LogInfo("No bowstring geometry found in mesh " + mesh.name + ".");
			List<BowStringVisual> visuals;
			if (!Waiting.TryGetValue(mesh, out visuals)) return;
			Waiting.Remove(mesh);
			foreach (BowStringVisual visual in visuals)
				if (visual != null) { if (ready == null) Object.Destroy(visual); else visual.Apply(ready); }
		}

		private static BowStringVisual Add(MeshFilter filter, MeshRenderer renderer)
		{
			BowStringVisual visual = filter.gameObject.AddComponent<BowStringVisual>();
			visual.filter = filter; visual.originalMesh = filter.sharedMesh;
			visual.source = renderer; return visual;
		}

		/// <summary>
		/// Swaps in the unstrung mesh, creates both halves as children and puts them at rest,
		/// meeting at the middle.
		/// </summary>
		private BowStringVisual Apply(Cut ready)
		{
			cut = ready;
			filter.sharedMesh = cut.Bow;
			lower = AddHalf("bowstring_lower");
			upper = AddHalf("bowstring_upper");
			Bend(cut.Middle);
			return this;
		}

		private Transform AddHalf(string name)
		{
			GameObject half = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)) { layer = source.gameObject.layer };
			half.transform.SetParent(transform, false);
			half.GetComponent<MeshFilter>().sharedMesh = cut.Half;
			MeshRenderer renderer = half.GetComponent<MeshRenderer>();
			// Uses the string's submesh material, clamped to the last material when the renderer
			// has fewer.
			renderer.sharedMaterial = source.sharedMaterials[Mathf.Min(cut.Material, source.sharedMaterials.Length - 1)];
			renderer.shadowCastingMode = source.shadowCastingMode;
			renderer.receiveShadows = source.receiveShadows;
			return half.transform;
		}

		/// <summary>
		/// Shows the original strung mesh and hides the halves; LateUpdate reverses this on the
		/// next enabled frame.
		/// </summary>
		internal void RestoreVanilla()
		{
			if (filter && originalMesh) filter.sharedMesh = originalMesh;
			if (lower) lower.gameObject.SetActive(false);
			if (upper) upper.gameObject.SetActive(false);
		}

		private void LateUpdate()
		{
			// Checked every frame, so turning the feature off restores the vanilla look at once,
			// and turning it back on reapplies the cut below.
			if (!BowAimAnimation.Enabled) { RestoreVanilla(); return; }
			if (cut != null)
			{
				// Reasserted each frame, which undoes an earlier RestoreVanilla.
				filter.sharedMesh = cut.Bow;
				if (lower) lower.gameObject.SetActive(true);
				if (upper) upper.gameObject.SetActive(true);
			}
			if (cut == null || hand == null) return;
			if (driver) driver.RegisterString(this);
			// Prefer the driver's draw state; absent a driver, fall back to the animator parameter.
			bool drawing = driver ? driver.Drawing : animator && drawState != 0 && animator.GetBool(drawState);

			// The nock point or hand position, moved into the bow's local space so it can be
			// compared with the cut.
			Vector3 handLocal = transform.InverseTransformPoint(driver ? driver.NockWorld : hand.position);
			// Edges are read before EvaluateApex, because that call updates wasDrawing.
			bool drawStarted = drawing && !wasDrawing;
			bool arrowRelease = !drawing && wasDrawing;
			// Pull from the last drawing frame, kept for the release sound.
			float pullBeforeUpdate = lastPull;
			Vector3 apex = EvaluateApex(handLocal, drawing, Time.deltaTime);
			Bend(apex);
			// The driver gets the apex back in world space to place the arrow.
			if (driver) driver.UpdateArrow(this, transform.TransformPoint(apex), drawing);

			// Do not treat the first visible state as a release.
			if (!audioStateKnown) { audioStateKnown = true; return; }

			if (drawStarted) playedFullTensionSound = false;
			// Draw start plays a pull sound at most once per 0.4 s. The tension sound plays once
			// per draw when the pull reaches 35% of the string length, e.g. 0.35 m for a 1 m
			// string. A release after a pull above 0.08 plays a third variant.
			if (drawStarted && Time.time >= nextDrawSound)
			{
				nextDrawSound = Time.time + 0.4f;
				ModSfx.Play("rope-pull", hand.position, 0.13f, 1.1f, 8f);
			}
			else if (drawing && !playedFullTensionSound && currentPull >= cut.Length * 0.35f)
			{
				playedFullTensionSound = true;
				ModSfx.Play("rope-pull", hand.position, 0.08f, 1.35f, 7f);
			}
			else if (arrowRelease && pullBeforeUpdate > 0.08f)
				ModSfx.Play("rope-pull", hand.position, 0.16f, 2.1f, 10f);
		}

		/// <summary>
		/// Each half is stretched from its own endpoint to the common apex.
		/// </summary>
		private void Bend(Vector3 apex)
		{
			Place(lower, cut.Lower, apex);
			Place(upper, cut.Upper, apex);
		}

		private float Pull()
		{
			return currentPull;
		}

		// Pull travel, hand-bend and a short damped twang after release.
		internal Vector3 EvaluateApex(Vector3 handLocal, bool drawing, float deltaTime)
		{
			// Returns the apex in bow-local space and updates the pull, twang and wasDrawing
			// state, so it should run exactly once per frame.
			if (drawing)
			{
				vibrationTime = 999f; vibrationAmplitude = 0f;
				Vector3 along = handLocal - cut.Middle;
				float awayPull = Vector3.Dot(along, cut.Away);
				float pull = Mathf.Max(0f, awayPull);
				// Pull is the hand's offset from the middle along Away, never negative and capped
				// at 0.75 of the length; e.g. a 0.9 offset on a 1 m string gives 0.75.
				pull = lastPull = currentPull = Mathf.Min(pull, cut.Length * 0.75f);
				wasDrawing = true;
				if (driver) return handLocal; // With a driver the string follows the nock point fully.
				// A near-zero pull returns essentially the middle and skips the bend terms.
				if (pull <= 0.0001f) return cut.Middle + cut.Away * pull;

				// Bend grows with pull up to 0.25. E.g. pull 0.1 gives travel 0.4, so an axis
				// offset of 0.3 on a 1 m string is clamped to 0.15 and bends 0.06.
				float travel = Mathf.Clamp01(pull / 0.25f);
				float alongAxis = Vector3.Dot(along, cut.Axis), alongLateral = Vector3.Dot(along, cut.Lateral);
				float bend = Mathf.Clamp(alongAxis, -0.15f * cut.Length, 0.15f * cut.Length) * travel;
				float sideBend = Mathf.Clamp(alongLateral, -0.06f, 0.06f) * travel;
				return cut.Middle + cut.Away * pull + cut.Axis * bend + cut.Lateral * sideBend;
			}

			// On the first idle frame after drawing, a pull above 0.04 starts the twang with
			// amplitude 0.28 times the pull, capped at 0.12; e.g. 0.3 gives 0.084 and 0.5 gives
			// 0.12.
			if (wasDrawing)
			{
				if (lastPull > 0.04f && !SuppressTwang)
				{
					vibrationTime = 0f;
					vibrationAmplitude = Mathf.Min(lastPull * 0.28f, 0.12f);
				}
				wasDrawing = false;
			}
			// Idle frames report no pull, while lastPull keeps the last drawn value.
			currentPull = 0f;
			if (vibrationTime < VibrationDuration)
			{
				vibrationTime += deltaTime;
				// Rest exactly at the middle once the vibration has run its course.
				if (vibrationTime >= VibrationDuration) return cut.Middle;
				float damp = Mathf.Exp(-VibrationDecay * vibrationTime);
				float wave = Mathf.Sin(vibrationTime * VibrationFrequency * Mathf.PI * 2f);
				// The minus sign sends the first swing toward the grip.
				return cut.Middle + cut.Away * (-vibrationAmplitude * damp * wave);
			}
			return cut.Middle;
		}

		/// <summary>
		/// Puts the half's origin on the endpoint, turns its local up toward the apex and scales
		/// only along up, so the full-length strand mesh reaches the apex. Below 0.0001 the
		/// previous pose is kept, which avoids a division by zero.
		/// </summary>
		private void Place(Transform half, Vector3 tip, Vector3 apex)
		{
			Vector3 segment = apex - tip;
			float length = segment.magnitude;
			if (length < 0.0001f) return;
			half.localPosition = tip;
			half.localRotation = Quaternion.FromToRotation(Vector3.up, segment / length);
			half.localScale = new Vector3(1f, length / cut.Length, 1f);
		}

		/// <summary>
		/// Splits the mesh into connected parts, picks the long thin ones as the string and derives
		/// the cut from them. Returns null when it finds no string, only string, or no usable pull
		/// direction.
		/// </summary>
		private static Cut Build(Mesh mesh, MeshData data)
		{
			if (mesh == null || data == null) return null;
			Vector3[] vertices = data.Positions;
			int[][] submeshes = data.Submeshes;
			if (vertices == null || vertices.Length == 0 || submeshes == null || submeshes.Length == 0) return null;

			int[] parent = new int[vertices.Length];
			for (int i = 0; i < parent.Length; i++) parent[i] = i;
			Dictionary<Vector3Int, int> exact = new Dictionary<Vector3Int, int>(vertices.Length);
			for (int i = 0; i < vertices.Length; i++)
			{
				// Positions that round equal at 0.0001 units are welded, so seams split for UVs or
				// normals still join into one part.
				Vector3Int key = Vector3Int.RoundToInt(vertices[i] * 10000f);
				int first;
				if (exact.TryGetValue(key, out first)) Join(parent, i, first);
				else exact[key] = i;
			}
			// Triangles join their corners, so each part is one connected piece of geometry.
			foreach (int[] triangles in submeshes)
				for (int i = 0; i + 2 < triangles.Length; i += 3) { Join(parent, triangles[i], triangles[i + 1]); Join(parent, triangles[i + 1], triangles[i + 2]); }

			Dictionary<int, List<int>> parts = new Dictionary<int, List<int>>();
			for (int i = 0; i < vertices.Length; i++)
			{
				int root = Root(parent, i);
				List<int> part; if (!parts.TryGetValue(root, out part)) parts[root] = part = new List<int>();
				part.Add(i);
			}

			float widest = 0f;
			// A part counts as string when it spans at least 60% of the widest part and stays
			// within MaxThickness across; several such parts merge into one strand.
			foreach (List<int> part in parts.Values) widest = Mathf.Max(widest, Span(part, vertices));
			List<int> strand = new List<int>();
			foreach (List<int> part in parts.Values)
				if (Span(part, vertices) >= MinSpan * widest && Thin(part, vertices)) strand.AddRange(part);
			// If every vertex is string, nothing would remain to show as the unstrung bow, so the
			// mesh is refused.
			if (strand.Count == 0 || strand.Count == vertices.Length) return null;

			HashSet<int> inString = new HashSet<int>(strand);
			Vector3 low, high; Ends(strand, vertices, out low, out high);
			Vector3 axis = (high - low).normalized;
			Vector3 middle = (low + high) * 0.5f;
			// Away points from the nearest stave vertex to the string's middle, with its
			// along-axis part removed; a grip on the string's line leaves no direction, and the
			// mesh is rejected.
			Vector3 awayFromGrip = Vector3.ProjectOnPlane(middle - Grip(vertices, inString, middle), axis);
			if (awayFromGrip.sqrMagnitude < 1e-8f) return null;
			Vector3 away = awayFromGrip.normalized;
			Vector3 lateral = Vector3.Cross(axis, away).normalized;

			Cut result = new Cut
			{
				Lower = low,
				Upper = high,
				Middle = middle,
				Grip = Grip(vertices, inString, middle),
				Away = away,
				Axis = axis,
				Lateral = lateral,
				Length = (high - low).magnitude,
				Material = Submesh(submeshes, inString),
				Half = Half(mesh, data, strand, inString, low, Quaternion.FromToRotation(axis, Vector3.up)),
				Bow = Unstrung(mesh, data, inString)
			};
			// Keeps Resources.UnloadUnusedAssets from freeing the runtime meshes while the static
			// cache holds them.
			result.Bow.hideFlags = result.Half.hideFlags = HideFlags.DontUnloadUnusedAsset;
			return result;
		}

		private static Mesh Unstrung(Mesh mesh, MeshData data, HashSet<int> inString)
		{
			// When MeshData holds raw streams, it builds the copy itself; otherwise a clone drops
			// the string triangles.
			if (data.Streams != null) return data.Rebuild(mesh, inString);
			Mesh copy = Object.Instantiate(mesh); copy.name = mesh.name + "_unstrung";
			for (int i = 0; i < data.Submeshes.Length; i++)
			{
				int[] source = data.Submeshes[i]; List<int> triangles = new List<int>(source.Length);
				// Testing one corner is enough: triangles join their corners into one part, so a
				// triangle is wholly string or wholly stave.
				for (int j = 0; j + 2 < source.Length; j += 3)
					if (!inString.Contains(source[j])) { triangles.Add(source[j]); triangles.Add(source[j + 1]); triangles.Add(source[j + 2]); }
				copy.SetTriangles(triangles, i, false);
			}
			// Triangles were set without recalculating bounds, so the original bounds are kept.
			copy.bounds = mesh.bounds;
			return copy;
		}

		private static Mesh Half(Mesh mesh, MeshData data, List<int> strand, HashSet<int> inString, Vector3 origin, Quaternion flat)
		{
			Vector3[] vertices = data.Positions;
			int[] local = new int[vertices.Length]; Vector3[] positions = new Vector3[strand.Count];
			// local maps source indices to strand indices; positions are moved to the lower end
			// and turned so the axis points up, matching what Place expects.
			for (int i = 0; i < strand.Count; i++) { local[strand[i]] = i; positions[i] = flat * (vertices[strand[i]] - origin); }
			Mesh result = new Mesh { name = mesh.name + "_string", vertices = positions };
			// Optional channels are copied only when they have one entry per vertex.
			if (data.Normals.Length == vertices.Length)
			{
				Vector3[] normals = new Vector3[strand.Count];
				for (int i = 0; i < strand.Count; i++) normals[i] = flat * data.Normals[strand[i]];
				result.normals = normals;
			}
			if (data.Tangents.Length == vertices.Length)
			{
				Vector4[] tangents = new Vector4[strand.Count];
				for (int i = 0; i < strand.Count; i++)
				{
					Vector3 direction = flat * (Vector3)data.Tangents[strand[i]];
					// The direction is rotated, and w, the handedness sign, is kept.
					tangents[i] = new Vector4(direction.x, direction.y, direction.z, data.Tangents[strand[i]].w);
				}
				result.tangents = tangents;
			}
			if (data.Uv.Length == vertices.Length)
			{
				Vector2[] uv = new Vector2[strand.Count];
				for (int i = 0; i < strand.Count; i++) uv[i] = data.Uv[strand[i]];
				result.uv = uv;
			}
			if (data.Colors.Length == vertices.Length)
			{
				Color32[] colors = new Color32[strand.Count];
				for (int i = 0; i < strand.Count; i++) colors[i] = data.Colors[strand[i]];
				result.colors32 = colors;
			}

			List<int> triangles = new List<int>();
			// Triangles from every submesh fold into the half's single submesh.
			foreach (int[] source in data.Submeshes)
				for (int i = 0; i + 2 < source.Length; i += 3)
					if (inString.Contains(source[i]) && inString.Contains(source[i + 1]) && inString.Contains(source[i + 2]))
						{ triangles.Add(local[source[i]]); triangles.Add(local[source[i + 1]]); triangles.Add(local[source[i + 2]]); }
			result.triangles = triangles.ToArray();
			return result;
		}

		/// <summary>
		/// First submesh holding any string vertex; 0 if none does.
		/// </summary>
		private static int Submesh(int[][] submeshes, HashSet<int> inString)
		{
			for (int i = 0; i < submeshes.Length; i++)
				for (int j = 0; j < submeshes[i].Length; j++) if (inString.Contains(submeshes[i][j])) return i;
			return 0;
		}
		/// <summary>
		/// The non-string vertex nearest the middle, taken as the grip; the zero vector if every
		/// vertex is string.
		/// </summary>
		private static Vector3 Grip(Vector3[] vertices, HashSet<int> inString, Vector3 middle)
		{
			float best = float.MaxValue; Vector3 result = Vector3.zero;
			for (int i = 0; i < vertices.Length; i++)
				if (!inString.Contains(i)) { float d = (vertices[i] - middle).sqrMagnitude; if (d < best) { best = d; result = vertices[i]; } }
			return result;
		}

		/// <summary>
		/// Endpoints are the extreme vertices along the bounding box's longest axis, with x winning
		/// ties over y and y over z.
		/// </summary>
		private static void Ends(List<int> part, Vector3[] vertices, out Vector3 low, out Vector3 high)
		{
			Bounds bounds = new Bounds(vertices[part[0]], Vector3.zero);
			foreach (int i in part) bounds.Encapsulate(vertices[i]);
			Vector3 size = bounds.size;
			int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
			low = high = vertices[part[0]];
			foreach (int i in part)
			{
				if (vertices[i][axis] < low[axis]) low = vertices[i];
				if (vertices[i][axis] > high[axis]) high = vertices[i];
			}
		}

		private static float Span(List<int> part, Vector3[] vertices) { Vector3 low, high; Ends(part, vertices, out low, out high); return (high - low).magnitude; }
		/// <summary>
		/// Thin when every vertex lies within MaxThickness/2, i.e. 0.025, of the line through the
		/// ends.
		/// </summary>
		private static bool Thin(List<int> part, Vector3[] vertices)
		{
			Vector3 low, high; Ends(part, vertices, out low, out high);
			Vector3 axis = (high - low).normalized;
			foreach (int i in part) if (Vector3.ProjectOnPlane(vertices[i] - low, axis).magnitude * 2f > MaxThickness) return false;
			return true;
		}

		/// <summary>
		/// Union-find: Join links two roots, and Root shortens paths by halving as it climbs.
		/// </summary>
		private static void Join(int[] parent, int a, int b) { a = Root(parent, a); b = Root(parent, b); if (a != b) parent[a] = b; }
		private static int Root(int[] parent, int i)
		{ while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
	}
}

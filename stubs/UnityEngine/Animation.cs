// Stand-in for Unity's animation, audio and physics parts (Animator, AnimationCurve, AudioClip/Source, colliders, Physics queries): state only, no simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
  public enum HumanBodyBones
  {
    Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder,
    LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, UpperChest = 54
  }
  public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
  public sealed class AnimatorControllerParameter
  {
    public string name { get; set; }
    public int nameHash => Animator.StringToHash(name);
    public AnimatorControllerParameterType type { get; set; }
  }
  public struct AnimatorStateInfo
  {
    internal AnimatorStateInfo(int tagHash, float normalizedTime) { this.tagHash = tagHash; this.normalizedTime = normalizedTime; }
    public int tagHash { get; }
    public float normalizedTime { get; }
  }
  // No controller runs: parameters exist once set; layer 0 is in the state the game's stand-in plays (Play), otherwise in its untagged default state.
  public sealed class Animator : Behaviour
  {
    Dictionary<int, (AnimatorControllerParameter p, bool v)> values = new Dictionary<int, (AnimatorControllerParameter, bool)>();
    AnimatorStateInfo state;
    internal void Play(string tag, float normalizedTime) => state = new AnimatorStateInfo(StringToHash(tag), normalizedTime);
    internal override void Cloned() => values = new Dictionary<int, (AnimatorControllerParameter, bool)>(values);
    public float speed { get; set; } = 1f;
    /// <summary>
    /// This stub always reports one layer; Unity reports the layer count of the assigned
    /// controller.
    /// </summary>
    public int layerCount => 1;
    /// <summary>
    /// This stub reports true when a descendant named Hips exists; Unity's isHuman reports whether
    /// the avatar is humanoid.
    /// </summary>
    public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;
    public AnimatorControllerParameter[] parameters => values.Values.Select(v => v.p).ToArray();
    // Bones are the descendants named like the HumanBodyBones member ("Hips", "LeftUpperArm", ...).
    public Transform GetBoneTransform(HumanBodyBones humanBoneId) => Array.Find(GetComponentsInChildren<Transform>(true), t => t.name == humanBoneId.ToString());
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layerIndex == 0 ? state : default;
    /// <summary>
    /// There are never transitions here, so the next state is always default; Unity moves between
    /// states through the controller's transitions.
    /// </summary>
    public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
    public bool IsInTransition(int layerIndex) => false;
    /// <summary>
    /// Setting a name that is not yet known adds it as a new parameter; Unity's Animator warns and
    /// changes nothing for a parameter its controller lacks. A trigger set here stays true because
    /// no transition consumes it.
    /// </summary>
    void Set(string name, AnimatorControllerParameterType type, bool v) { int id = StringToHash(name); values[id] = (values.TryGetValue(id, out var o) ? o.p : new AnimatorControllerParameter { name = name, type = type }, v); }
    public bool GetBool(int id) => values.TryGetValue(id, out var v) && v.v;
    public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value);
    public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, true);
    public static int StringToHash(string name)
    {
      uint crc = 0xFFFFFFFF;
      foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name)) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320 : crc >> 1; }
      return (int)~crc;
    }
  }

  public struct Keyframe
  {
    public float time, value, inTangent, outTangent;
    public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
  }
  public sealed class AnimationCurve
  {
    readonly Keyframe[] keys;
    public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }
    /// <summary>
    /// When timeStart equals timeEnd the slope here divides by zero; in that case Unity returns a
    /// one-key curve at the start point.
    /// </summary>
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
    { float t = (valueEnd - valueStart) / (timeEnd - timeStart); return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, t), new Keyframe(timeEnd, valueEnd, t, 0f)); }
    public float Evaluate(float time)
    {
      if (keys.Length == 0) return 0f;
      if (time <= keys[0].time) return keys[0].value;
      for (int i = 1; i < keys.Length; i++)
      {
        Keyframe a = keys[i - 1], b = keys[i];
        if (time > b.time) continue;
        float dt = b.time - a.time; if (dt <= 0f) return b.value;
        float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
        return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outTangent + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inTangent;
      }
      return keys[keys.Length - 1].value;
    }
  }

  public sealed class AudioClip : Object
  {
    float[] data; int channels, frequency;
    public float length => frequency > 0 ? (float)data.Length / channels / frequency : 0f;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
    public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels)); return true; }
  }
  public enum AudioRolloffMode { Logarithmic, Linear, Custom }
  public sealed class AudioSource : Behaviour
  {
    float end = -1f;
    public AudioClip clip { get; set; }
    /// <summary>
    /// This value is only stored and nothing here plays the clip when the source wakes; Unity
    /// starts the clip then.
    /// </summary>
    public bool playOnAwake { get; set; } = true;
    public bool loop { get; set; }
    public bool bypassReverbZones { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public float spatialBlend { get; set; }
    public AudioRolloffMode rolloffMode { get; set; }
    public float maxDistance { get; set; } = 500f;
    public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
    public bool isPlaying => end >= 0f && (loop || Time.time < end);
    public void Play() => end = clip != null ? Time.time + clip.length / Math.Max(Math.Abs(pitch), 1e-6f) : -1f;
    /// <summary>
    /// This does nothing in this stub and leaves isPlaying as it was; Unity plays the clip once
    /// through this source.
    /// </summary>
    public void PlayOneShot(AudioClip clip) { }
  }
  public sealed class AudioListener : Behaviour { }

  public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
  public struct RaycastHit
  {
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
  }
  public class Collider : Component
  {
    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    /// <summary>
    /// This gives the nearest point on the bounds box; Unity gives the nearest point on the
    /// collider's actual shape.
    /// </summary>
    public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
  }
  public sealed class SphereCollider : Collider
  {
    public float radius { get; set; } = 0.5f;
    public override Bounds bounds { get { var s = transform.lossyScale; return new Bounds(transform.position, Vector3.one * (2f * radius * Mathf.Max(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)))); } }
  }
  public sealed class CapsuleCollider : Collider
  {
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    /// <summary>
    /// The capsule is always upright on the Y axis, with no center offset and no rotation; Unity's
    /// CapsuleCollider has direction and center settings.
    /// </summary>
    public override Bounds bounds { get { var s = transform.lossyScale; float r = 2f * radius * Mathf.Max(Math.Abs(s.x), Math.Abs(s.z)); return new Bounds(transform.position, new Vector3(r, Mathf.Max(r, height * Math.Abs(s.y)), r)); } }
  }
  public sealed class Rigidbody : Component { public Vector3 linearVelocity { get; set; } }

  // Queries test against each live collider's axis-aligned bounds (a sphere cast widens them by the radius).
  public static class Physics
  {
    public const int DefaultRaycastLayers = -5;
    static IEnumerable<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask)
    {
      var d = direction.normalized;
      foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
      {
        if ((layerMask & 1 << c.gameObject.layer) == 0) continue;
        var b = c.bounds; b.extents += Vector3.one * radius;
        Vector3 min = b.min, max = b.max, n = default; float near = 0f, far = maxDistance; bool hit = true;
        for (int i = 0; i < 3 && hit; i++)
        {
          float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z, v = i == 0 ? d.x : i == 1 ? d.y : d.z, lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
          if (Math.Abs(v) < 1e-8f) { hit = o >= lo && o <= hi; continue; }
          float t1 = (lo - o) / v, t2 = (hi - o) / v;
          if (t1 > t2) { var s = t1; t1 = t2; t2 = s; }
          if (t1 > near) { near = t1; n = new Vector3(i == 0 ? -Math.Sign(v) : 0, i == 1 ? -Math.Sign(v) : 0, i == 2 ? -Math.Sign(v) : 0); }
          far = Math.Min(far, t2); hit = near <= far;
        }
        if (hit && near > 0f) yield return new RaycastHit { point = origin + d * near, normal = n, distance = near, collider = c };
        // A sphere that starts overlapping a collider reports it at distance 0 with a zero point and the normal against the sweep.
        else if (hit && radius > 0f) yield return new RaycastHit { normal = -d, collider = c };
      }
    }
    /// <summary>
    /// The nearest hits come first, so when results is too small the far hits are dropped; Unity's
    /// NonAlloc queries return hits in no set order.
    /// </summary>
    static int Fill(IEnumerable<RaycastHit> hits, RaycastHit[] results) { int i = 0; foreach (var h in hits.OrderBy(h => h.distance)) { if (i >= results.Length) break; results[i++] = h; } return i; }
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => Cast(origin, 0f, direction, maxDistance, DefaultRaycastLayers).Any();
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
    { hitInfo = Cast(origin, 0f, direction, maxDistance, layerMask).OrderBy(h => h.distance).FirstOrDefault(); return hitInfo.collider != null; }
    /// <summary>
    /// Every query here ignores queryTriggerInteraction; Unity uses it to include or skip trigger
    /// colliders.
    /// </summary>
    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask);
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Cast(origin, 0f, direction, maxDistance, layerMask).ToArray();
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Fill(Cast(origin, 0f, direction, maxDistance, layerMask), results);
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Cast(origin, radius, direction, maxDistance, layerMask).ToArray();
    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Fill(Cast(origin, radius, direction, maxDistance, layerMask), results);
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
      Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => (layerMask & 1 << c.gameObject.layer) != 0 && c.bounds.SqrDistance(position) <= radius * radius).ToArray();
  }
}

namespace UnityEngine.Audio
{
  public class AudioMixerGroup : Object { }
  // A mixer asset is authored in the editor; the stand-in's host adds its groups with AddGroup.
  public class AudioMixer : Object
  {
    readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();
    public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.Where(g => g.name.IndexOf(subPath ?? "", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    public AudioMixerGroup AddGroup(string name) { var g = new AudioMixerGroup { name = name }; groups.Add(g); return g; }
  }
}

namespace UnityEngine.Animations
{
  public struct ConstraintSource { public Transform sourceTransform { get; set; } public float weight { get; set; } }
  /// <summary>
  /// Sources, weight and offset are only stored and nothing moves the transform; Unity's constraint
  /// places it at the weighted sources each frame.
  /// </summary>
  public sealed class PositionConstraint : Behaviour
  {
    List<ConstraintSource> sources = new List<ConstraintSource>();
    internal override void Cloned() => sources = new List<ConstraintSource>(sources);
    public float weight { get; set; } = 1f;
    public Vector3 translationOffset { get; set; }
    public bool locked { get; set; }
    public bool constraintActive { get; set; }
    public int AddSource(ConstraintSource source) { sources.Add(source); return sources.Count - 1; }
  }
}

// Stands in for Photon Fusion 2's NetworkObject and behaviours: written from this project's
// callers, not Fusion's code. [Networked] properties are plain properties here: the host
// simulates every object itself, so there is no state buffer and no remote snapshot.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Fusion
{
    public class SimulationBehaviour : MonoBehaviour
    {
        public NetworkRunner Runner { get; internal set; }

        public virtual void FixedUpdateNetwork() { }

        public virtual void Render() { }
    }

    public class NetworkBehaviour : SimulationBehaviour
    {
        public NetworkObject Object { get; internal set; }

        public bool HasStateAuthority => Object != null && Object.HasStateAuthority;
        public bool HasInputAuthority => Object != null && Object.HasInputAuthority;

        public virtual void Spawned() { }

        public virtual void Despawned(NetworkRunner runner, bool hasState) { }

        /// <summary>The input polled this tick, when this object's input authority is the local player.</summary>
        public bool GetInput<T>(out T input) where T : unmanaged, INetworkInput
        {
            input = default;
            if (Runner == null || Object == null || !Object.IsValid) return false;
            return Runner.TryGetInput(Object.InputAuthority, out input);
        }

        public PropertyReader<T> GetPropertyReader<T>(string propertyName)
        {
            PropertyInfo p = NetworkedState.Find(GetType(), propertyName);
            if (p == null || p.PropertyType != typeof(T))
                throw new ArgumentException("No [Networked] property " + propertyName + " of type " + typeof(T).Name + " on " + GetType().Name);
            return new PropertyReader<T>(p);
        }

        /// <summary>Always false: this stand-in keeps no remote snapshots, so Render reads the current state.</summary>
        public bool TryGetSnapshotsBuffers(out NetworkBehaviourBuffer from, out NetworkBehaviourBuffer to, out float alpha)
        {
            from = default;
            to = default;
            alpha = 0f;
            return false;
        }
    }

    public struct PropertyReader<T>
    {
        internal readonly PropertyInfo Property;

        internal PropertyReader(PropertyInfo property) { Property = property; }
    }

    /// <summary>A behaviour's state at one tick. The stand-in hands none out (see TryGetSnapshotsBuffers).</summary>
    public struct NetworkBehaviourBuffer
    {
        public int Tick => 0;

        public T Read<T>(PropertyReader<T> reader) => default;
    }

    public struct NetworkTRSPData
    {
        public Vector3 Position;
        public Quaternion Rotation;
    }

    public class NetworkTRSP : NetworkBehaviour
    {
        /// <summary>The networked position and rotation: with no state buffer here, the transform's own.</summary>
        public NetworkTRSPData Data => new NetworkTRSPData { Position = transform.position, Rotation = transform.rotation };
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        internal readonly List<NetworkBehaviour> Behaviours = new List<NetworkBehaviour>();
        internal bool Valid;
        internal bool Instantiated;

        public NetworkRunner Runner { get; internal set; }
        public bool IsValid => Valid && this != null;
        public PlayerRef InputAuthority { get; internal set; }
        public PlayerRef StateAuthority { get; internal set; }
        public bool HasStateAuthority => IsValid && Runner != null && StateAuthority != PlayerRef.None && StateAuthority == Runner.LocalPlayer;
        public bool HasInputAuthority => IsValid && Runner != null && InputAuthority != PlayerRef.None && InputAuthority == Runner.LocalPlayer;

        public bool TryGetBehaviour<T>(out T behaviour) where T : NetworkBehaviour
        {
            behaviour = GetComponentInChildren<T>(true);
            return behaviour != null;
        }

        /// <summary>Copies the [Networked] state of each behaviour from the matching behaviour of another object.</summary>
        public void CopyStateFrom(NetworkObject source)
        {
            if (source == null) return;
            NetworkBehaviour[] mine = GetComponentsInChildren<NetworkBehaviour>(true);
            NetworkBehaviour[] theirs = source.GetComponentsInChildren<NetworkBehaviour>(true);
            var used = new HashSet<NetworkBehaviour>();
            foreach (NetworkBehaviour dst in mine)
            {
                foreach (NetworkBehaviour src in theirs)
                {
                    if (src.GetType() != dst.GetType() || !used.Add(src)) continue;
                    NetworkedState.Copy(src, dst);
                    break;
                }
            }
        }

        /// <summary>Nothing to copy: this stand-in's migration tokens carry no snapshot.</summary>
        public void CopyStateFrom(NetworkObjectHeaderPtr header) { }
    }

    /// <summary>Finds and copies the [Networked] properties of a behaviour type.</summary>
    internal static class NetworkedState
    {
        private static readonly Dictionary<Type, PropertyInfo[]> s_cache = new Dictionary<Type, PropertyInfo[]>();

        internal static PropertyInfo[] Properties(Type type)
        {
            lock (s_cache)
            {
                if (s_cache.TryGetValue(type, out PropertyInfo[] found)) return found;
                var list = new List<PropertyInfo>();
                for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                {
                    foreach (PropertyInfo p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (p.IsDefined(typeof(NetworkedAttribute), true)) list.Add(p);
                }
                return s_cache[type] = list.ToArray();
            }
        }

        internal static PropertyInfo Find(Type type, string name)
        {
            foreach (PropertyInfo p in Properties(type)) if (p.Name == name) return p;
            return null;
        }

        internal static void Copy(NetworkBehaviour src, NetworkBehaviour dst)
        {
            foreach (PropertyInfo p in Properties(src.GetType()))
            {
                if (p.GetIndexParameters().Length > 0) continue;
                if (p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(NetworkArray<>))
                {
                    FieldInfo items = p.PropertyType.GetField("_array", BindingFlags.Instance | BindingFlags.NonPublic);
                    var from = (Array)items.GetValue(p.GetValue(src));
                    var to = (Array)items.GetValue(p.GetValue(dst));
                    if (from != null && to != null) Array.Copy(from, to, Math.Min(from.Length, to.Length));
                    continue;
                }
                if (p.CanRead && p.CanWrite) p.SetValue(dst, p.GetValue(src));
            }
        }
    }

    /// <summary>
    /// A character mover on top of the CharacterController: this stand-in's own simple model.
    /// Horizontal velocity eases toward direction × maxSpeed (acceleration) or toward zero
    /// (braking); the body turns toward the move direction, closing rotationSpeed × dt of the
    /// remaining angle each tick; gravity and a pending jump set the vertical velocity.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class NetworkCharacterController : NetworkTRSP
    {
        public float maxSpeed = 2f;
        public float acceleration = 10f;
        public float braking = 10f;
        public float rotationSpeed = 15f;
        public float gravity = -20f;
        public float jumpImpulse = 8f;

        private bool _jumpPending;
        private bool _jumpIgnoreGrounded;
        private float _jumpImpulse;

        [Networked] public Vector3 Velocity { get; set; }
        [Networked] public NetworkBool Grounded { get; set; }

        public void Move(Vector3 direction)
        {
            float dt = Runner != null ? Runner.DeltaTime : Time.deltaTime;
            Vector3 v = Velocity;
            Vector3 h = new Vector3(v.x, 0f, v.z);
            direction.y = 0f;
            if (direction.sqrMagnitude > 1f) direction = direction.normalized;
            if (direction.sqrMagnitude > 0f)
            {
                h = Vector3.MoveTowards(h, direction * maxSpeed, acceleration * dt);
                float yaw = transform.eulerAngles.y;
                float target = MathF.Atan2(direction.x, direction.z) * (180f / MathF.PI);
                yaw += Mathf.DeltaAngle(yaw, target) * Mathf.Clamp01(rotationSpeed * dt);
                transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            }
            else
            {
                h = Vector3.MoveTowards(h, Vector3.zero, braking * dt);
            }
            float vy = v.y + gravity * dt;
            if (_jumpPending)
            {
                if (Grounded || _jumpIgnoreGrounded) vy = _jumpImpulse;
                _jumpPending = false;
            }
            v = new Vector3(h.x, vy, h.z);
            CharacterController cc = GetComponent<CharacterController>();
            if (cc != null)
            {
                cc.Move(v * dt);
                Grounded = cc.isGrounded;
            }
            else
            {
                transform.position += v * dt;
                Grounded = false;
            }
            if (Grounded && v.y < 0f) v.y = 0f;
            Velocity = v;
        }

        /// <summary>Asks for a jump on the next Move: taken when grounded, or always with ignoreGrounded.</summary>
        public void Jump(bool ignoreGrounded = false, float? overrideImpulse = null)
        {
            _jumpPending = true;
            _jumpIgnoreGrounded = ignoreGrounded;
            _jumpImpulse = overrideImpulse ?? jumpImpulse;
        }

        public void Teleport(Vector3? position = null, Quaternion? rotation = null)
        {
            if (position.HasValue) transform.position = position.Value;
            if (rotation.HasValue) transform.rotation = rotation.Value;
        }
    }
}

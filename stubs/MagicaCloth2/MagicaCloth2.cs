// Stand-in for MagicaCloth2 (cloth simulation): the settings the mod sets and the calls it makes; no cloth is solved.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    public class MagicaCloth : MonoBehaviour
    {
        private ClothSerializeData serializeData = new ClothSerializeData();
        private ClothSerializeData2 serializeData2 = new ClothSerializeData2();
        private bool autoBuild = true, initialized, built;

        public ClothSerializeData SerializeData => serializeData;
        public ClothSerializeData2 GetSerializeData2() => serializeData2;
        public float blendWeightProperty { get; set; } = 1f;

        /// <summary>
        /// The flag is stored, but nothing here reads it. In MagicaCloth2 it stops the component
        /// from building itself on Start and leaves BuildAndRun to the caller.
        /// </summary>
        public void DisableAutoBuild() => autoBuild = false;
        public void Initialize() => initialized = true;

        // Valid once built from at least one source (renderers for mesh cloth, bones for bone cloth).
        public bool BuildAndRun()
        {
            if (!initialized) Initialize();
            built = serializeData.clothType == ClothProcess.ClothType.MeshCloth
                ? serializeData.sourceRenderers.Exists(r => r) : serializeData.rootBones.Exists(t => t);
            return built;
        }

        public bool IsValid() => built;
        /// <summary>
        /// Both are empty here. In MagicaCloth2, ResetCloth resets the simulation to the current
        /// pose, and SetParameterChange makes changed serialize-data parameters take effect.
        /// </summary>
        public void ResetCloth(bool keepPose = false) { }
        public void SetParameterChange() { }
    }

    public class ClothProcess
    {
        public enum ClothType { MeshCloth, BoneCloth }
    }

    [Serializable]
    public class ClothSerializeData
    {
        public enum PaintMode { Manual }

        public ClothProcess.ClothType clothType = ClothProcess.ClothType.MeshCloth;
        public List<Renderer> sourceRenderers = new List<Renderer>();
        public PaintMode paintMode = PaintMode.Manual;
        public List<Texture2D> paintMaps = new List<Texture2D>();
        public List<Transform> rootBones = new List<Transform>();
        public CurveSerializeData radius = new CurveSerializeData(0.02f);
        public CurveSerializeData damping = new CurveSerializeData(0.05f);
        public float gravity = 5f;
        public float animationPoseRatio;
        public DistanceConstraint.SerializeData distanceConstraint = new DistanceConstraint.SerializeData();
        public AngleConstraint.SerializeData angleRestorationConstraint = new AngleConstraint.SerializeData();
        public InertiaConstraint.SerializeData inertiaConstraint = new InertiaConstraint.SerializeData();
        public MotionConstraint.SerializeData motionConstraint = new MotionConstraint.SerializeData();
        public ColliderCollisionConstraint.SerializeData colliderCollisionConstraint = new ColliderCollisionConstraint.SerializeData();

        public void Import(MagicaCloth src, bool deepCopy = false) => Import(src.SerializeData, deepCopy);

        // Values and curves are copied; the lists are shared unless deepCopy.
        public void Import(ClothSerializeData sdata, bool deepCopy = false)
        {
            clothType = sdata.clothType;
            sourceRenderers = deepCopy ? new List<Renderer>(sdata.sourceRenderers) : sdata.sourceRenderers;
            paintMode = sdata.paintMode;
            paintMaps = deepCopy ? new List<Texture2D>(sdata.paintMaps) : sdata.paintMaps;
            rootBones = deepCopy ? new List<Transform>(sdata.rootBones) : sdata.rootBones;
            radius = sdata.radius.Clone();
            damping = sdata.damping.Clone();
            gravity = sdata.gravity;
            animationPoseRatio = sdata.animationPoseRatio;
            distanceConstraint = new DistanceConstraint.SerializeData { stiffness = sdata.distanceConstraint.stiffness.Clone() };
            angleRestorationConstraint = new AngleConstraint.SerializeData { stiffness = sdata.angleRestorationConstraint.stiffness.Clone() };
            var i = sdata.inertiaConstraint;
            inertiaConstraint = new InertiaConstraint.SerializeData
            { worldInertia = i.worldInertia, teleportMode = i.teleportMode, teleportDistance = i.teleportDistance };
            var m = sdata.motionConstraint;
            motionConstraint = new MotionConstraint.SerializeData
            {
                useMaxDistance = m.useMaxDistance, maxDistance = m.maxDistance.Clone(), useBackstop = m.useBackstop,
                backstopRadius = m.backstopRadius, backstopDistance = m.backstopDistance.Clone()
            };
            var c = sdata.colliderCollisionConstraint;
            colliderCollisionConstraint = new ColliderCollisionConstraint.SerializeData
            {
                mode = c.mode, friction = c.friction,
                colliderList = deepCopy ? new List<ColliderComponent>(c.colliderList) : c.colliderList
            };
        }
    }

    [Serializable]
    public class ClothSerializeData2
    {
        public SelectionData selectionData = new SelectionData();
        public List<VertexAttribute[]> vertexAttributeList = new List<VertexAttribute[]>();
    }

    // positions: one point per attribute, in the cloth's local space (MagicaCloth2 keeps float3[]; read by reflection).
    [Serializable]
    public class SelectionData
    {
        public Vector3[] positions;
        public VertexAttribute[] attributes;
    }

    [Serializable]
    public struct VertexAttribute
    {
        public static readonly VertexAttribute Fixed = new VertexAttribute(0x01);
        public static readonly VertexAttribute Move = new VertexAttribute(0x02);
        private byte value;
        private VertexAttribute(byte value) { this.value = value; }
        public bool IsMove() => (value & 0x02) != 0;
    }

    [Serializable]
    public class CurveSerializeData
    {
        public float value;
        private bool useCurve;
        private float curveStart = 1f, curveEnd = 1f;

        public CurveSerializeData(float value) { this.value = value; }

        public CurveSerializeData(float value, float curveStart, float curveEnd, bool useCurve = true)
        {
            this.value = value;
            this.curveStart = curveStart;
            this.curveEnd = curveEnd;
            this.useCurve = useCurve;
        }

        public CurveSerializeData Clone() => (CurveSerializeData)MemberwiseClone();
    }

    public class DistanceConstraint
    {
        [Serializable]
        public class SerializeData { public CurveSerializeData stiffness = new CurveSerializeData(1f); }
    }

    public class AngleConstraint
    {
        [Serializable]
        public class SerializeData { public CurveSerializeData stiffness = new CurveSerializeData(0.2f, 1f, 0.2f, true); }
    }

    public class InertiaConstraint
    {
        public enum TeleportMode { Reset }

        [Serializable]
        public class SerializeData
        {
            public float worldInertia = 1f;
            public TeleportMode teleportMode = TeleportMode.Reset;
            public float teleportDistance = 0.5f;
        }
    }

    public class MotionConstraint
    {
        [Serializable]
        public class SerializeData
        {
            public bool useMaxDistance;
            public CurveSerializeData maxDistance = new CurveSerializeData(0.3f);
            public bool useBackstop;
            public float backstopRadius = 10f;
            public CurveSerializeData backstopDistance = new CurveSerializeData(0f);
        }
    }

    public class ColliderCollisionConstraint
    {
        public enum Mode { Edge }

        [Serializable]
        public class SerializeData
        {
            public Mode mode = Mode.Edge;
            public float friction = 0.05f;
            public List<ColliderComponent> colliderList = new List<ColliderComponent>();
        }
    }

    public abstract class ColliderComponent : MonoBehaviour
    {
        /// <summary>
        /// Empty here. In MagicaCloth2 it applies a collider's changed settings, such as its size,
        /// while the cloth runs.
        /// </summary>
        public virtual void UpdateParameters() { }
    }

    public class MagicaCapsuleCollider : ColliderComponent
    {
        public enum Direction { Y }

        public Direction direction = Direction.Y;
        private Vector3 size = new Vector3(0.05f, 0.05f, 0.3f);

        public void SetSize(float startRadius, float endRadius, float length) => size = new Vector3(startRadius, endRadius, length);
    }

    public class MagicaSphereCollider : ColliderComponent
    {
        private float radius = 0.05f;
        public void SetSize(float radius) => this.radius = radius;
    }

    public class MagicaPlaneCollider : ColliderComponent { }

    // Raised once per frame step by UnityEngine.FrameLoop.Step, before the cloth would be solved.
    public static class MagicaManager
    {
        public static event Action OnPreSimulation;
        internal static void PreSimulation() => OnPreSimulation?.Invoke();
    }
}

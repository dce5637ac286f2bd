// Stand-in for the Unity engine's camera, animator, line renderer, immediate-mode GUI and UI
// canvas: they keep the values they are given and do the projection maths; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 65f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// Unlike Unity, where the aspect can also be set, it is always derived from the screen
        /// size and the viewport rect.
        /// </summary>
        public float aspect => Screen.width * rect.width / (Screen.height * rect.height);
        float Tan => (float)Math.Tan(fieldOfView * Math.PI / 360.0);

        public Ray ViewportPointToRay(Vector3 position)
        {
            // The ray starts at the camera's position, not on the near clip plane as Unity's does.
            var local = new Vector3((position.x * 2f - 1f) * Tan * aspect, (position.y * 2f - 1f) * Tan, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }

        public Ray ScreenPointToRay(Vector3 position) =>
            ViewportPointToRay(new Vector3((position.x / Screen.width - rect.x) / rect.width, (position.y / Screen.height - rect.y) / rect.height, 0f));

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3((local.x / (local.z * Tan * aspect) + 1f) / 2f, (local.y / (local.z * Tan) + 1f) / 2f, local.z);
        }
    }

    public enum HumanBodyBones { RightUpperArm, LeftHand, RightHand }
    public enum AvatarIKGoal { LeftHand, RightHand }

    public sealed class Animator : Behaviour
    {
        /// <summary>Stand-in only: set by the host, as the avatar would.</summary>
        public bool isHuman { get; set; }
        /// <summary>Stand-in only: the bones the host assigns, and the IK values last set.</summary>
        public readonly Dictionary<HumanBodyBones, Transform> Bones = new Dictionary<HumanBodyBones, Transform>();
        public readonly Dictionary<AvatarIKGoal, (float position, float rotation)> IKWeights = new Dictionary<AvatarIKGoal, (float, float)>();
        public readonly Dictionary<AvatarIKGoal, (Vector3 position, Quaternion rotation)> IKGoals = new Dictionary<AvatarIKGoal, (Vector3, Quaternion)>();
        public float LookAtWeight;
        public Vector3 LookAtPosition;
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public bool GetBool(string name) => bools.TryGetValue(name, out var value) && value;
        public void SetBool(string name, bool value) => bools[name] = value;
        public Transform GetBoneTransform(HumanBodyBones bone) => Bones.TryGetValue(bone, out var t) ? t : null;
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { IKWeights.TryGetValue(goal, out var w); IKWeights[goal] = (value, w.rotation); }
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) { IKWeights.TryGetValue(goal, out var w); IKWeights[goal] = (w.position, value); }
        public void SetIKPosition(AvatarIKGoal goal, Vector3 position) { IKGoals.TryGetValue(goal, out var g); IKGoals[goal] = (position, g.rotation); }
        public void SetIKRotation(AvatarIKGoal goal, Quaternion rotation) { IKGoals.TryGetValue(goal, out var g); IKGoals[goal] = (g.position, rotation); }
        /// <summary>
        /// Only the overall weight is kept; the body, head, eyes and clamp weights that Unity
        /// applies are ignored.
        /// </summary>
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight, float clampWeight) => LookAtWeight = weight;
        public void SetLookAtPosition(Vector3 position) => LookAtPosition = position;
    }

    public sealed class LineRenderer : Behaviour
    {
        Vector3[] positions = new Vector3[0];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }

    public enum TextAnchor { MiddleCenter }

    public sealed class GUIStyleState { public Color textColor = Color.white; }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public sealed class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>Stand-in only: what this frame's OnGUI pass drew.</summary>
        public static readonly List<(string text, Color color)> Drawn = new List<(string, Color)>();
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add((text, style.normal.textColor));
    }

    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent) { var c = t.gameObject.GetComponent<Canvas>(); if (c != null) root = c; }
                return root;
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Rect rect => new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y);
    }

    public static class RectTransformUtility
    {
        /// <summary>With no camera the point is already in screen pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Canvas canvas => GetComponentInParent<Canvas>();
        public RectTransform rectTransform => transform as RectTransform;
    }

    public sealed class Image : Graphic { }
}

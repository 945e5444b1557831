// Stand-in for Unity's UnityEngine (a whole engine, not rebuilt here): only the members that the Unity
// scripts call, so that a host can create a script, set the held keys and call Update once a frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public Transform transform { get; } = new Transform();
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public class Transform
    {
        public Vector3 position;
        public Vector3 eulerAngles;

        // Moves in local space: the vector is turned by the current rotation (about y only, as the scripts turn).
        public void Translate(Vector3 translation) {
            double angle = eulerAngles.y * Math.PI / 180.0;
            position.x += (float)(translation.x * Math.Cos(angle) + translation.z * Math.Sin(angle));
            position.y += translation.y;
            position.z += (float)(-translation.x * Math.Sin(angle) + translation.z * Math.Cos(angle));
        }

        public void Rotate(Vector3 eulers) {
            eulerAngles.x += eulers.x;
            eulerAngles.y += eulers.y;
            eulerAngles.z += eulers.z;
        }
    }

    public static class Input
    {
        // The keys held down in the current frame; the host sets them before each Update.
        public static HashSet<string> HeldKeys = new HashSet<string>();

        public static bool GetKey(string name) {
            return HeldKeys.Contains(name);
        }
    }
}

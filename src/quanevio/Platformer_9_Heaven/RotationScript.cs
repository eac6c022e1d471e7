/*
 * Each frame, turns the object about one chosen local axis by rotationSpeed degrees per second,
 * scaled by Time.deltaTime so the rate does not depend on frame rate.
 */
using UnityEngine;

namespace quanevio.Platformer_9_Heaven
{
    public class RotationScript : MonoBehaviour
    {
        public enum RotationAxis { X, Y, Z }
        public RotationAxis rotationAxis = RotationAxis.Y;
        public float rotationSpeed = 50.0f;

        void Update()
        {
            // At a speed of 50 and 60 frames per second, each frame turns about 0.83 degrees.
            float rotateAmount = rotationSpeed * Time.deltaTime;
            Vector3 axis = Vector3.zero;

            switch (rotationAxis)
            {
                case RotationAxis.X:
                    axis = Vector3.right;
                    break;
                case RotationAxis.Y:
                    axis = Vector3.up;
                    break;
                case RotationAxis.Z:
                    axis = Vector3.forward;
                    break;
            }

            transform.Rotate(axis, rotateAmount);
        }
    }
}

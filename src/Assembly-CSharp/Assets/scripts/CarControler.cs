/*
 * Each frame, W and S move the object along its own forward axis, and D and A turn it about its
 * vertical axis.
 */
using System;
using UnityEngine;

[Serializable]
public class CarControler : MonoBehaviour {
    public void Update() {
        // The step is 0.05 units per frame with no time scaling, so pressing W and S together
        // cancels out.
        if (Input.GetKey("w")) transform.Translate(new Vector3(0f, 0f, 0.05f));
        if (Input.GetKey("s")) transform.Translate(new Vector3(0f, 0f, -0.05f));
        // Each frame the object turns 2 degrees, clockwise seen from above, so holding D for 45
        // frames makes a 90-degree turn.
        if (Input.GetKey("d")) transform.Rotate(new Vector3(0f, 2f, 0f));
        if (Input.GetKey("a")) transform.Rotate(new Vector3(0f, -2f, 0f));
    }
}

using System;
using UnityEngine;

[global::System.Serializable]
public class CarControler : global::UnityEngine.MonoBehaviour {
    public CarControler() {
    }
    public void Update() {
        if (global::UnityEngine.Input.GetKey(@"w")) this.transform.Translate(new global::UnityEngine.Vector3(0f, 0f, 0.05f));
        if (global::UnityEngine.Input.GetKey(@"s")) this.transform.Translate(new global::UnityEngine.Vector3(0f, 0f, -0.05f));
        if (global::UnityEngine.Input.GetKey(@"d")) this.transform.Rotate(new global::UnityEngine.Vector3(0f, 2f, 0f));
        if (global::UnityEngine.Input.GetKey(@"a")) this.transform.Rotate(new global::UnityEngine.Vector3(0f, -2f, 0f));
    }
}

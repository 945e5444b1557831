using System;
using System.Linq;
using UnityEngine;

// Does Unity's part for CarControler: one argument a frame, its letters the keys held in that frame.
public static class Program
{
    public static void Main(string[] frames) {
        var car = new CarControler();
        foreach (string keys in frames) {
            Input.HeldKeys = keys.Select(key => key.ToString()).ToHashSet();
            car.Update();
            Vector3 position = car.transform.position;
            Console.WriteLine("keys {0,-4} position ({1:F3}, {2:F3}, {3:F3})  rotation y {4:F0}", keys, position.x, position.y, position.z, car.transform.eulerAngles.y);
        }
    }
}

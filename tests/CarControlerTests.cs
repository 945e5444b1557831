/*
 * Drives CarControler one frame at a time through Input.HeldKeys and checks that w and s step it
 * along its facing and that d and a turn it about y by 2 degrees a frame.
 */
using System;
using UnityEngine;
using Xunit;

public class CarControlerTests
{
    private static void Frame(CarControler car, params string[] keys) {
        Input.HeldKeys = new System.Collections.Generic.HashSet<string>(keys);
        car.Update();
    }

    [Fact]
    public void KeysDriveAndTurnTheCar() {
        var car = new CarControler();
        Frame(car, "w");
        Assert.Equal(0.05f, car.transform.position.z, 4);
        Frame(car, "s");
        Assert.Equal(0f, car.transform.position.z, 4);
        Frame(car, "d");
        Frame(car, "d");
        Assert.Equal(4f, car.transform.eulerAngles.y);
        Frame(car, "a");
        Assert.Equal(2f, car.transform.eulerAngles.y);
        Frame(car, "w");
        // With y at 2 degrees, Transform.Translate turns the 0.05 forward step, so x gains
        // 0.05·sin 2° and z gains 0.05·cos 2°.
        Assert.Equal(0.05f * (float)Math.Sin(2 * Math.PI / 180), car.transform.position.x, 5);
        Assert.Equal(0.05f * (float)Math.Cos(2 * Math.PI / 180), car.transform.position.z, 5);
    }
}

// Plays the engine's and a game's part for WheelDisc: sets its public fields from name=value
// arguments as the inspector would, calls Start once and FixedUpdate every Time.deltaTime, and
// calls startRoll, endRoll and resetRoll.
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using WheelDiscTools;

class Program
{
    static int Main(string[] args)
    {
        var disc = new WheelDisc();
        foreach (string arg in args)
        {
            string[] pair = arg.Split('=', 2);
            FieldInfo field = typeof(WheelDisc).GetField(pair[0]);
            if (field == null || pair.Length < 2)
            {
                Console.Error.WriteLine($"unknown field or no value: {arg} (give name=value with a public field of WheelDisc)");
                return 1;
            }
            field.SetValue(disc, field.FieldType.IsEnum
                ? Enum.Parse(field.FieldType, pair[1])
                : Convert.ChangeType(pair[1], field.FieldType, CultureInfo.InvariantCulture));
        }

        bool maxSpeed = false, arrival = false;
        disc.att_dlgArrivalMaxSpeedCallback = () => maxSpeed = true;
        disc.att_dlgArrivalTargeCallback = () => arrival = true;
        int steps = 0;
        Action fixedUpdate = () =>
        {
            invoke(disc, "FixedUpdate");
            steps++;
        };

        invoke(disc, "Start");
        disc.startRoll();
        while (!maxSpeed)
        {
            fixedUpdate();
        }
        Console.WriteLine($"max speed reached at {steps * Time.deltaTime:0.00} s");

        disc.endRoll();
        int endStep = steps;
        Console.WriteLine($"endRoll: m_stopSecond = {disc.m_stopSecond:0.00} s");
        float giveUp = disc.m_stopSecond + disc.m_rollbackTime + 1f;
        while (!arrival && (steps - endStep) * Time.deltaTime < giveUp)
        {
            fixedUpdate();
        }
        float after = (steps - endStep) * Time.deltaTime;
        Console.WriteLine(arrival
            ? $"arrived {after:0.00} s after endRoll at angle {angleZ(disc):0.00}"
            : $"no arrival within {after:0.00} s after endRoll; angle {angleZ(disc):0.00}");

        disc.resetRoll();
        fixedUpdate();
        Console.WriteLine($"resetRoll: angle {angleZ(disc):0.00}");
        return 0;
    }

    // calls a private engine message (Start, FixedUpdate) by name, as the engine does.
    static void invoke(WheelDisc disc, string message)
    {
        typeof(WheelDisc).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(disc, null);
    }

    // the disc's angle about z in degrees, 0 to 360, as its transform shows it.
    static double angleZ(WheelDisc disc)
    {
        Quaternion q = disc.transform.rotation;
        double angle = 2 * Math.Atan2(q.z, q.w) * 180 / Math.PI;
        angle = Math.Round(angle, 3);
        return (angle % 360 + 360) % 360;
    }
}

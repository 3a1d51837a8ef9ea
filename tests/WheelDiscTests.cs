/*
 * Drives WheelDisc by invoking its private Start and FixedUpdate through reflection, one
 * FixedUpdate per 0.02 s step, then checks angles, stop times and callback counts. Engine wraps
 * one disc and counts both callbacks through delegates set in its constructor. Tests call start,
 * then interleave startRoll, endRoll or resetRoll with steps, and read the rotation back as a z
 * angle. Each test builds its own Engine. The step arithmetic assumes Time.deltaTime keeps its
 * 0.02 default, since nothing here sets it.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using WheelDiscTools;
using Xunit;

namespace WheelDiscTools.Tests
{
    // Plays the engine's part: Start once, FixedUpdate once for each 0.02 s step.
    class Engine
    {
        public readonly WheelDisc disc = new WheelDisc();
        /// <summary>
        /// The callbacks bump these, and tests compare exact counts to prove each event fires once
        /// and not again.
        /// </summary>
        public int maxSpeedCalls, arrivalCalls;

        public Engine(WheelDisc.ERollDir dir = WheelDisc.ERollDir.e_ccw)
        {
            disc.m_rollDir = dir;
            disc.att_dlgArrivalMaxSpeedCallback = () => maxSpeedCalls++;
            disc.att_dlgArrivalTargeCallback = () => arrivalCalls++;
        }

        /// <summary>
        /// Returns this so construction and Start chain as new Engine(dir).start().
        /// </summary>
        public Engine start()
        {
            invoke("Start");
            return this;
        }

        public void step(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                invoke("FixedUpdate");
            }
        }

        // steps until the arrival callback fires; returns the steps it took.
        public int stepToArrival(int limit = 2000)
        {
            int steps = 0;
            // The limit of 2000 steps (40 s) ends the loop if arrival never fires; the count then
            // equals the limit and fails any range check instead of hanging.
            while (arrivalCalls == 0 && steps < limit)
            {
                step();
                steps++;
            }
            return steps;
        }

        // spins to top speed with rollback on, brakes, and steps to halfway through the rollback.
        public void stepToMidRollback()
        {
            disc.m_isRollback = true;
            disc.startRoll();
            // At the default acceleration, 50 steps reach top speed, as the first
            // spinReachesTopSpeed case shows.
            step(50);
            disc.endRoll();
            // Dividing m_stopSecond by 0.02 turns the braking time into steps; 20 more steps go
            // 0.4 s into the rollback, which the tests treat as its midpoint.
            step((int)Math.Round(disc.m_stopSecond / 0.02) + 20);
        }

        // the disc's angle about z in degrees, 0 to 360.
        public double angle
        {
            get
            {
                Quaternion q = disc.transform.rotation;
                // A rotation by θ about z is (0, 0, sin θ/2, cos θ/2), so doubling atan2(z, w)
                // gives θ; for θ = 90, z = w ≈ 0.7071, atan2 is 45, doubled 90.
                double a = 2 * Math.Atan2(q.z, q.w) * 180 / Math.PI;
                // The doubled atan2 spans −360 to 360; this maps it into 0 to 360, so −45 becomes
                // 315. Nothing is rounded, so assertAngle's tolerance absorbs float noise.
                return (a % 360 + 360) % 360;
            }
        }

        void invoke(string message)
        {
            // NonPublic is needed because Start and FixedUpdate are private; null passes no
            // arguments.
            typeof(WheelDisc).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(disc, null);
        }
    }

    public class WheelDiscTests
    {
        static void assertAngle(double expected, double actual)
        {
            // Wraps the difference so 359.995 against 0 is 0.005 apart: min(359.995, 0.005).
            double diff = Math.Abs(expected - actual) % 360;
            Assert.True(Math.Min(diff, 360 - diff) < 0.01, $"expected {expected}, was {actual}");
        }

        // 300 dgr/s2 reaches 300 dgr/s in 50 steps; 280 overshoots on step 54 and is capped.
        [Theory]
        [InlineData(WheelDisc.ERollDir.e_ccw, 300f, 50, 6)]
        [InlineData(WheelDisc.ERollDir.e_cw, 300f, 50, -6)]
        [InlineData(WheelDisc.ERollDir.e_ccw, 280f, 54, 6)]
        public void spinReachesTopSpeed(WheelDisc.ERollDir dir, float accelerate, int steps, double stepAngle)
        {
            var engine = new Engine(dir).start();
            engine.disc.m_startAccelerate = accelerate;
            engine.disc.startRoll();
            // Stepping one short, then once more, shows the callback fires on exactly step
            // `steps`. With 280, speed grows 5.6 per step: 296.8 after 53, 302.4 on step 54,
            // capped to 300.
            engine.step(steps - 1);
            Assert.Equal(0, engine.maxSpeedCalls);
            engine.step();
            Assert.Equal(1, engine.maxSpeedCalls);
            for (int i = 0; i < 5; i++)
            {
                double before = engine.angle;
                engine.step();
                // At 300 dgr/s each 0.02 s step turns 6 degrees, negative for e_cw.
                assertAngle(before + stepAngle, engine.angle);
            }
            Assert.Equal(1, engine.maxSpeedCalls);
        }

        [Theory]
        [InlineData(WheelDisc.ERollDir.e_ccw, 45)]
        [InlineData(WheelDisc.ERollDir.e_cw, -45)]
        public void endRollStopsOnTarget(WheelDisc.ERollDir dir, double expected)
        {
            var engine = new Engine(dir).start();
            engine.disc.startRoll();
            engine.step(50 + 37);   // 153 degrees at top speed, then 37 steps of 6 to 375 = 15.
            engine.disc.endRoll();
            // Braking evenly from speed v over distance d takes 2d/v; here d = 4·360 + 45 − 15 + 3
            // = 1473 and v = 300.
            Assert.Equal(2 * 1473 / 300f, engine.disc.m_stopSecond, 0.01);
            int steps = engine.stepToArrival();
            // ±0.04 s allows two steps of rounding.
            Assert.InRange(steps * 0.02, engine.disc.m_stopSecond - 0.04, engine.disc.m_stopSecond + 0.04);
            engine.step(20);
            Assert.Equal(1, engine.arrivalCalls);
            assertAngle(expected, engine.angle);
        }

        [Fact]
        public void rollbackEasesBackBeforeArrival()
        {
            var engine = new Engine().start();
            // halfway through the rollback the disc has eased back about half of m_rollbackAngle.
            engine.stepToMidRollback();
            Assert.Equal(0, engine.arrivalCalls);
            // The disc stops at 45 and settles at 35, so about 40 is expected halfway.
            Assert.InRange(engine.angle, 39, 41);
            Assert.InRange(engine.stepToArrival(), 18, 22);
            engine.step(20);
            Assert.Equal(1, engine.arrivalCalls);
            assertAngle(35, engine.angle);
        }

        [Fact]
        public void resetPutsDiscBackAtInitAngle()
        {
            var engine = new Engine().start();
            engine.disc.m_initAngle = 30;
            engine.disc.startRoll();
            engine.step(80);
            engine.disc.resetRoll();
            // One step after resetRoll should place the disc at m_initAngle; 50 more show it
            // stays.
            engine.step();
            assertAngle(30, engine.angle);
            engine.step(50);
            assertAngle(30, engine.angle);

            // a reset halfway through the rollback ends it: no arrival, and the disc stays put.
            engine.stepToMidRollback();
            engine.disc.resetRoll();
            engine.step(50);
            Assert.Equal(0, engine.arrivalCalls);
            assertAngle(30, engine.angle);
        }

        // from 153 less than half a turn past the target 45 one round is added, from 231 two.
        [Theory]
        [InlineData(0, 2 * (3 * 360 + 45 - 153 + 3) / 300f)]
        [InlineData(13, 2 * (4 * 360 + 45 - 231 + 3) / 300f)]
        public void endRollAddsRoundsByPosition(int stepsAtTopSpeed, float stopSecond)
        {
            var engine = new Engine().start();
            engine.disc.startRoll();
            engine.step(50 + stepsAtTopSpeed);
            engine.disc.endRoll();
            // After 50 steps the angle is 0.12 · (1 + … + 50) = 153; 13 steps of 6 more give 231.
            Assert.Equal(stopSecond, engine.disc.m_stopSecond, 0.01);
        }

        [Fact]
        public void maxSpeedCallbackFiresAgainOnSecondSpin()
        {
            var engine = new Engine().start();
            // the second spin starts halfway through the rollback and ends it.
            engine.stepToMidRollback();
            engine.disc.startRoll();
            engine.step(50);
            Assert.Equal(2, engine.maxSpeedCalls);
            Assert.Equal(0, engine.arrivalCalls);
            double before = engine.angle;
            engine.step();
            assertAngle(before + 6, engine.angle);
        }

        [Fact]
        public void negativeInspectorValuesAreFlipped()
        {
            var engine = new Engine();
            engine.disc.m_startAccelerate = -300;
            engine.disc.m_maxAngleSpeed = -300;
            engine.disc.m_breakAddRound = -2;
            engine.disc.m_rollbackAngle = -10;
            engine.disc.m_rollbackTime = -0.8f;
            engine.disc.m_isRollback = true;
            engine.start().step();
            engine.disc.startRoll();
            engine.step(49);
            Assert.Equal(0, engine.maxSpeedCalls);
            engine.step();
            Assert.Equal(1, engine.maxSpeedCalls);
            engine.disc.endRoll();
            // With every negative value flipped, the stop time matches the default case from 153.
            Assert.Equal(2 * (3 * 360 + 45 - 153 + 3) / 300f, engine.disc.m_stopSecond, 0.01);
            engine.stepToArrival();
            engine.step();
            assertAngle(35, engine.angle);
        }

        [Fact]
        public void zeroRollbackTimeLogsErrorAndRollsBackAtOnce()
        {
            var log = new StringWriter();
            TextWriter stderr = Console.Error;
            // Debug.LogError writes to Console.Error, so it is captured here and restored in
            // finally for the tests that follow.
            Console.SetError(log);
            try
            {
                var engine = new Engine().start();
                engine.disc.m_isRollback = true;
                engine.disc.m_rollbackTime = 0;
                engine.disc.startRoll();
                engine.step(50);
                engine.disc.endRoll();
                engine.stepToArrival();
                engine.step(20);
                Assert.Equal(1, engine.arrivalCalls);
                assertAngle(35, engine.angle);
                Assert.Contains("m_rollbackTime <= 0.0f", log.ToString());
            }
            finally
            {
                Console.SetError(stderr);
            }
        }
    }
}

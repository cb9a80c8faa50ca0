/*
 * Classifies one IMU-tracked limb's gait phase on each update with a timer-driven state machine.
 * Update reads acceleration, gyro and orientation from the shared ImuIntegrator, projects them
 * onto the configured forward, down and left axes, and feeds three peak detectors. It then picks a
 * candidate phase from CurrentPhase, and TryTransition accepts it only where IsValidTransition
 * allows that edge. Each accepted transition resets the phase timer and appends the phase being
 * left, with its duration, to a ten-entry history that GetCurrentGaitStyle reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;

namespace Entities.Components.Locomotion;

public class NewTWoGaitPhaseDetector
{
    private readonly Vector3 _forward;
    private readonly Vector3 _down;
    private readonly Vector3 _left;
    private readonly ImuIntegrator _imu;
    
    private float _phaseTimer;
    private const float GyroSwingThreshold = 2f;
    private const float AccelImpactThreshold = -12f;
    public GaitPhase CurrentPhase { get; private set; }
    private readonly List<(GaitPhase phase, float time)> _phaseHistory = [];
    public IReadOnlyList<(GaitPhase phase, float time)> PhaseHistory => _phaseHistory.AsReadOnly();
    private float _timestamp;
    public float trackedValue;
    public PeakDetector GyroRoll = new (0.5f, 0.1f, 5);
    public PeakDetector AccelerationForward = new (0.5f, 0.1f, 5);
    public PeakDetector GyroSpin = new  (0.5f, 0.1f, 5);

    public NewTWoGaitPhaseDetector(ImuIntegrator imu, Vector3 forward, Vector3 down)
    {
        _imu = imu;
        _forward = forward;
        _down = down;
        // The direction of _left follows from forward × down, so it depends on the orientation of
        // the pair passed in.
        _left = Vector3.Cross(forward, down);
    }

    public void Update(float dt)
    {
        // _phaseTimer measures time in the current phase and is zeroed by TryTransition.
        // _timestamp keeps running and is the time given to the peak detectors.
        _phaseTimer += dt;
        _timestamp += dt;

        var accelWorld = _imu.AccelerationWorld;
        var gyroBody = _imu.LastGyro;

        // IsStanceLike subtracts 9.81 again, so in effect it tests whether the raw world Z
        // acceleration lies within ±3 of zero. For example, a Z reading of -1 gives 8.81, and
        // |8.81 - 9.81| = 1 < 3.
        var verticalAccel = Vector3.Dot(accelWorld, Vector3.UnitZ) + 9.81f; // Remove gravity
        var gyroMag = gyroBody.Length();
        var accelMag = accelWorld.Magnitude();
        // World Z component of the rotated body down axis: 1 when it points along +Z, -1 when it
        // points the opposite way.
        var orientedDown = Vector3.Dot(_imu.Orientation.MultiplyWithVector(_down), Vector3.UnitZ);
        
        
        
        var forwardAccel = Vector3.Dot(accelWorld, _imu.Orientation.MultiplyWithVector(_forward));
        var leftGyro = Vector3.Dot(gyroBody, _imu.Orientation.MultiplyWithVector(_left));
        var gyroSpin = Vector3.Dot(_imu.WorldGyro, Vector3.UnitZ);

        AccelerationForward.Update(forwardAccel, _timestamp);
        var roll = GyroRoll.Update(leftGyro, _timestamp);
        GyroSpin.Update(gyroSpin, _timestamp);

        // Only the roll detector's result drives the transitions below. A zero crossing counts as
        // a roll peak, and no detected peak counts as still.
        var didGyroRollPeak = roll.ZeroCrossing != 0;
        var isStill = roll.Peak == PeakType.None;

        var nextPhase = CurrentPhase;

        // This check runs before the per-phase rules and proposes Stance from any phase.
        // TryTransition still drops it where the graph has no edge into Stance.
        if (IsStanceLike(verticalAccel, gyroMag) && orientedDown < 0.9f)
        {
            nextPhase = GaitPhase.Stance;
        }
        else
        {
            switch (CurrentPhase)
            {
                case GaitPhase.Idle:
                    if (IsStanceLike(verticalAccel, gyroMag))
                        nextPhase = GaitPhase.Stance;
                    break;

                case GaitPhase.ToeStrike:
                case GaitPhase.HeelStrike:
                    // Transition to stance after a few ms
                    if (orientedDown > 0.7f && gyroMag < 3f && _phaseTimer > 0.05f && IsStanceLike(verticalAccel, gyroMag))
                        nextPhase = GaitPhase.Stance;
                    else if (_phaseTimer > 0.5f) // Timeout
                        nextPhase = GaitPhase.Idle;
                    break;

                case GaitPhase.Stance:
                    // Rules are tested in order. Once 40 ms have passed and gyro exceeds 3, a
                    // vertical value above 10 picks HeelOff first. ToeOff then needs the roll
                    // detector to report no peak.
                    if (_phaseTimer > 0.04f && gyroMag > 3f && verticalAccel > 10) nextPhase = GaitPhase.HeelOff;
                    else if (_phaseTimer > 0.04f && gyroMag > 3f && isStill) nextPhase = GaitPhase.ToeOff;
                    else if (_phaseTimer > 0.5f && accelMag > 2f)
                        nextPhase = GaitPhase.Slide;
                        

                    break;
                case GaitPhase.ToeOff:
                case GaitPhase.HeelOff:
                    if (verticalAccel > 10f || didGyroRollPeak)
                        nextPhase = GaitPhase.Swing;
                    else if (_phaseTimer > 0.2f)
                        nextPhase = GaitPhase.Idle;
                    break;

                case GaitPhase.Swing:
                    // Transition to next strike or stance
                    if (_phaseTimer > 0.2f && gyroMag > 3f)
                        nextPhase = GaitPhase.ToeStrike;
                    else if (_phaseTimer > 0.1f && IsStanceLike(verticalAccel, gyroMag))
                        nextPhase = GaitPhase.Stance;
                    break;

                case GaitPhase.Slide:
                    if (_phaseTimer > 0.05f && IsStanceLike(verticalAccel, gyroMag))
                        nextPhase = GaitPhase.Stance;
                    else if (_phaseTimer > 0.5f)
                        nextPhase = GaitPhase.Idle;
                    break;
            }
        }
        
        // An unchanged or disallowed candidate leaves CurrentPhase and the phase timer untouched.
        TryTransition(nextPhase);

        trackedValue = CurrentPhase switch
        {
            GaitPhase.Slide => -0.1f,
            GaitPhase.Kick => 2f,
            GaitPhase.Stance => 1f, 
            GaitPhase.HeelOff or GaitPhase.ToeOff => 0.3f,
            GaitPhase.HeelStrike or GaitPhase.ToeStrike => 0.8f,
            GaitPhase.Swing or GaitPhase.Idle => 0,
            _ => -1f
        };
        
    }

    private void TryTransition(GaitPhase next)
    {
        if (next == CurrentPhase) return;

        // Optional: validate transition using graph
        if (!IsValidTransition(CurrentPhase, next)) return;

        // Hundredths of a second for the log line: a timestamp of 1.234 s prints 123.
        var t = EntityMathematics.Mathf.RoundToInt(_timestamp * 100f);
        
        Console.WriteLine($"Phase transition: {CurrentPhase} to {next} at {t}");
        // Stores the phase being left and _phaseTimer before its reset, which is how long that
        // phase lasted. The oldest entry is dropped once the count passes ten.
        _phaseHistory.Add(ValueTuple.Create(CurrentPhase, _phaseTimer));
        if (_phaseHistory.Count > 10) _phaseHistory.RemoveAt(0);

        CurrentPhase = next;
        _phaseTimer = 0f;
    }

    private bool IsValidTransition(GaitPhase from, GaitPhase to)
    {
        return from switch
        {
            GaitPhase.Idle => to is GaitPhase.Stance or GaitPhase.ToeOff or GaitPhase.HeelOff or GaitPhase.Slide,
            GaitPhase.ToeStrike => to is GaitPhase.Idle or GaitPhase.Stance,
            GaitPhase.HeelStrike => to is GaitPhase.Idle or GaitPhase.Stance,
            GaitPhase.Stance => to is GaitPhase.ToeOff or GaitPhase.HeelOff or GaitPhase.Slide,
            GaitPhase.ToeOff => to is GaitPhase.Swing,
            GaitPhase.HeelOff => to is GaitPhase.Swing,
            GaitPhase.Swing => to is GaitPhase.ToeStrike or GaitPhase.HeelStrike or GaitPhase.Stance or GaitPhase.Kick,
            GaitPhase.Slide => to is GaitPhase.ToeStrike or GaitPhase.HeelStrike or GaitPhase.Stance or GaitPhase.Kick,
            GaitPhase.Kick => to is GaitPhase.Idle or GaitPhase.Swing,
            _ => false
        };
    }
    
    private GaitPhase DetectStrikeType(Vector3 accel)
    {
        var f = Vector3.Dot(accel, _imu.Orientation.MultiplyWithVector(_forward));
        // A forward component of exactly zero counts as HeelStrike.
        return f > 0 ? GaitPhase.ToeStrike : GaitPhase.HeelStrike;
    }

    
    private bool IsStanceLike(float verticalAccel, float gyroMag)
    {
        return Math.Abs(verticalAccel - 9.81) < 3 && gyroMag < 1f;
    }

    private bool IsToeOffLike(Vector3 accel)
    {
        return Vector3.Dot(accel, Vector3.UnitZ) > 5f; // Upward thrust
    }
    
    private bool IsHeelOffLike(Vector3 accel)
    {
        return Vector3.Dot(accel, Vector3.UnitZ) > 5f; // Upward thrust
    }

    private bool IsSliding(Vector3 accel, Vector3 gyro)
    {
        return accel.Length() < 3f && gyro.Length() > 0.5f;
    }


    private bool IsKicking(Vector3 accel, Vector3 gyro)
    {
        return false;
    }
    public string GetCurrentGaitStyle()
    {
        var recentPhases = _phaseHistory.Select(p => p.phase).ToList();

        // The toe-based check comes first, so a history holding ToeStrike, HeelStrike and ToeOff
        // reports toe-based. An empty history falls through to the unknown string.
        if (recentPhases.Contains(GaitPhase.ToeStrike) && recentPhases.Contains(GaitPhase.ToeOff))
            return "Toe-based gait";

        if (recentPhases.Contains(GaitPhase.HeelStrike) && recentPhases.Contains(GaitPhase.ToeOff))
            return "Heel-toe gait";

        return "Unknown/Incomplete gait";
    }
}

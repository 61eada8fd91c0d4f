/*
 * Checks the effects that make hits feel heavy, namely hit stop and camera shake, along with the
 * scripts that move the camera. Feel builds a camera at (1, 2) and a GameFeelManager, then steps
 * once so the manager can find the camera. Follow attaches CameraFollow to a new camera with a
 * given target and steps once so it snaps into place. The checks read Time.timeScale and exact
 * camera positions before, during and after each effect, so leftovers from overlapping or
 * restarted effects show up.
 */
using UnityEngine;
using Xunit;

public class FeelAndCameraTests : EngineTest
{
    static GameFeelManager Feel(out Transform cam)
    {
        cam = MakeCamera(1f, 2f).transform;
        var feel = new GameObject("Feel").AddComponent<GameFeelManager>();
        Engine.Step(); // Start finds the camera
        return feel;
    }

    [Fact]
    public void HitEffectFreezesTimeAndShakesCameraThenRestoresBoth()
    {
        var feel = Feel(out var cam);
        Vector3 home = cam.position;
        feel.HitEffect(0.1f, 0.2f, 0.5f);
        bool moved = false;
        // Four frames at 60 per second is about 0.067 s, inside the 0.1 s stop, so time stays
        // frozen while the camera moves; the shake keeps running although time is stopped.
        for (int i = 0; i < 4; i++)
        {
            Assert.Equal(0f, Time.timeScale);
            moved |= cam.position != home;
            Engine.Step();
        }
        Assert.True(moved);
        Run(0.2f);
        Assert.Equal(1f, Time.timeScale);
        // After the stop and the 0.2 s shake, the camera is back exactly at its home position.
        Assert.True(cam.position == home);
    }

    [Fact]
    public void HitStopRestoresFormerScaleEvenWhenRestarted()
    {
        var feel = Feel(out _);
        Time.timeScale = 0.5f;
        feel.HitStop(0.1f);
        Run(0.06f);
        // 0.06 s into a 0.1 s stop, time is still frozen.
        Assert.Equal(0f, Time.timeScale);
        feel.HitStop(0.1f); // must not save the frozen 0
        Run(0.06f);
        // The restart resets the clock: 0.12 s after the first call but only 0.06 s after the
        // second, it is still frozen.
        Assert.Equal(0f, Time.timeScale);
        Run(0.06f);
        // After the restarted stop ends, the scale returns to the saved 0.5, not the frozen 0.
        Assert.Equal(0.5f, Time.timeScale);
        feel.HitStop(0.1f);
        Object.Destroy(feel.gameObject); // e.g. a scene load during the hit stop
        Engine.Step();
        // Destroying the manager mid-stop still restores the 0.5 scale.
        Assert.Equal(0.5f, Time.timeScale);
    }

    [Fact]
    public void RestartedShakeLeavesNoOffsetAndScaledEffectIsClamped()
    {
        var feel = Feel(out var cam);
        Vector3 home = cam.position;
        feel.CameraShake(0.2f, 0.5f);
        Engine.Step();
        feel.CameraShake(0.2f, 0.5f);
        Run(0.3f);
        // The second shake starts while the first has moved the camera, yet when it ends the
        // camera is exactly home.
        Assert.True(cam.position == home);
        feel.HitEffectScaled(0f); // clamped to 0.1: still a small shake
        Assert.True(cam.position != home);
        Run(0.1f);
        feel.HitEffectScaled(10f); // clamped to 3: a 0.15 s stop
        Run(0.1f);
        // 0.1 s into the 0.15 s stop, time is still frozen; 0.06 s later it is running again.
        Assert.Equal(0f, Time.timeScale);
        Run(0.06f);
        Assert.Equal(1f, Time.timeScale);
    }

    static Transform Point(float x, float y)
    {
        var t = new GameObject("Target").transform;
        t.position = new Vector3(x, y, 0f);
        return t;
    }

    static Transform Follow(Transform target)
    {
        var cam = MakeCamera().gameObject.AddComponent<CameraFollow>().SetField("target", target);
        Engine.Step();
        return cam.transform;
    }

    [Fact]
    public void CameraSnapsOnStartThenFollowsSmoothlyToDeadZoneEdge()
    {
        Transform hero = Point(2f, 3f);
        Transform cam = Follow(hero);
        // The camera snaps to the target plus an offset of (7, 1, -20): (2, 3) becomes (9, 4,
        // -20).
        Assert.Equal(new Vector3(9f, 4f, -20f), cam.position);
        hero.position = new Vector3(2.4f, 3.2f, 0f); // inside the dead zone
        Run(0.5f);
        Assert.Equal(new Vector3(9f, 4f, -20f), cam.position);
        hero.position = new Vector3(12f, 3f, 0f);
        Engine.Step();
        // A single frame moves the camera only part of the way toward the new target.
        Assert.InRange(cam.position.x, 9.2f, 9.8f);
        Run(5f);
        // The target at 12 plus the offset of 7 gives 19; the camera stops 0.5 short of that, at
        // 18.5, the edge of the dead zone, and y stays 4 because the target's height did not
        // change.
        Assert.Equal(18.5f, cam.position.x, 3);
        Assert.Equal(4f, cam.position.y);
    }

    [Fact]
    public void CameraIsClampedToItsBounds()
    {
        Transform hero = Point(-50f, 50f);
        Transform cam = Follow(hero);
        // A target at (-50, 50) is clamped to x 0 and y 10.
        Assert.Equal(0f, cam.position.x);
        Assert.Equal(10f, cam.position.y);
        hero.position = new Vector3(-50f, -50f, 0f);
        Run(2f);
        // The lower bound on y is 0.
        Assert.Equal(0f, cam.position.y);
    }

    [Fact]
    public void ShakeJoltsCameraAndLeavesOffsetForSnapToNewTarget()
    {
        Transform cam = Follow(Point(2f, 3f));
        var follow = cam.GetComponent<CameraFollow>();
        follow.Shake(2f, 0.2f);
        Run(0.1f);
        Assert.True(cam.position != new Vector3(9f, 4f, -20f));
        Run(0.2f);
        follow.SetTarget(Point(20f, 5f));
        follow.SnapToTarget();
        // After the shake ends, snapping to a new target at (20, 5) gives exactly (27, 6, -20).
        Assert.Equal(new Vector3(27f, 6f, -20f), cam.position);
    }

    [Fact]
    public void CameraTargetFollowsXAtLockedHeight()
    {
        var go = new GameObject("CameraTarget");
        go.transform.position = new Vector3(0f, 2f, 5f);
        var lockY = go.AddComponent<CameraTargetLockY>().SetField("target", Point(3f, 7f));
        Engine.Step();
        // The follower takes the target's x but keeps its own y of 2 and z of 5.
        Assert.Equal(new Vector3(3f, 2f, 5f), go.transform.position);
        lockY.SetTarget(Point(-4f, 9f));
        lockY.SetLockedY(-1f);
        Engine.Step();
        // After the new target and the new locked height, only x follows the target (-4), and y
        // becomes -1.
        Assert.Equal(new Vector3(-4f, -1f, 5f), go.transform.position);
    }
}

// Stand-in for R.E.P.O.'s camera rig, HUD and spectating. Vanilla
// spectating puts the main camera at the SpectateCamera's transform.
using UnityEngine;

public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;

    private void Awake() => instance = this;

    /// <summary>Holds the camera rig at a spot for a time; a time of 0 clears it.</summary>
    public void OverridePosition(Vector3 position, float time)
    {
        if (time > 0f) transform.position = position;
    }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;

    private void Awake() => Instance = this;
    public void SetPlayerAim(Quaternion rotation, bool setRotation) => transform.rotation = rotation;

    /// <summary>Ends an aim override; there is none here.</summary>
    public void OverridePlayerAimDisableReset()
    {
    }
}

public class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;
    public float playerZoomDefault = 70f;

    private void Awake() => Instance = this;
}

public class Aim : MonoBehaviour
{
    public static Aim instance;

    private void Awake() => instance = this;
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;

    private void Awake() => instance = this;
}

public class SpectateCamera : MonoBehaviour
{
    public enum State
    {
        Normal,
        Head,
        Follow
    }

    public static SpectateCamera instance;
    public State currentState;
    public PlayerAvatar player;
    public Camera MainCamera;
    public float headEnergy;
    public float stateTimer;
    public float headEnergyPauseTimer;
    public bool headOverride;

    private void Awake() => instance = this;

    public void UpdateState(State state)
    {
        currentState = state;
        stateTimer = 0f;
    }

    /// <summary>Snaps the camera without smoothing; there is none here.</summary>
    public void CameraTeleportImpulse()
    {
    }

    private void LateUpdate()
    {
        if (MainCamera != null) MainCamera.transform.SetPositionAndRotation(transform.position, transform.rotation);
    }
}

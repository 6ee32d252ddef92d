// Stand-in for R.E.P.O.'s player classes (the avatar and its parts, the
// controller and the grabber). Only the members the mod uses, each doing the
// plain thing; the game's own logic is not rebuilt.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerLocalCamera localCamera;
    public FlashlightController flashlightController;
    public PlayerVisionTarget PlayerVisionTarget;
    public bool deadSet;
    public bool isDisabled;
    public string steamID;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerDeathHead playerDeathHead;
    public PlayerVoiceChat voiceChat;
    public PlayerAvatarCollision playerAvatarCollision;
    public PlayerTumble tumble;
    public PhotonView photonView;

    /// <summary>The vanilla death state.</summary>
    public void PlayerDeath(int enemyIndex)
    {
        deadSet = true;
        isDisabled = true;
        gameObject.SetActive(false);
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    private float invincibleTimer;

    public void Hurt(int damage, bool savingGrace)
    {
        if (invincibleTimer <= 0f) health -= damage;
    }

    public void InvincibleSet(float time) => invincibleTimer = time;

    private void Update()
    {
        if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime;
    }
}

public class PlayerAvatarCollision : MonoBehaviour
{
    public Collider Collider;
}

public class PlayerTumble : MonoBehaviour
{
    public Collider[] colliders;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerVoiceChat : MonoBehaviour
{
    /// <summary>The voice is heard from the given spot.</summary>
    public void OverridePosition(Vector3 position, float time) => transform.position = position;
}

public class PlayerDeathHead : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
}

public class PlayerLocalCamera : MonoBehaviour
{
    /// <summary>Resets the camera's smoothing; there is none to reset here.</summary>
    public void Teleported()
    {
    }
}

public class FlashlightController : MonoBehaviour
{
    public bool active;
    public void LightOn() => active = true;
    public void LightOff() => active = false;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Collider col;
    public Rigidbody rb;
    public float InputDisableTimer;

    private void Awake() => instance = this;
}

public class PhysGrabber : MonoBehaviour
{
    public bool isRotating;
    public float pullerDistance = 1.5f;
    public Transform physGrabPointPuller;
    public Vector3 physGrabPointPullerPosition;
    public Transform physGrabPoint;
    public PhysGrabBeam physGrabBeamComponent;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public float grabStrength = 2f;
    public float grabRange = 4f;
    public float maxDistanceFromPlayer = 2.5f;

    public void ReleaseObject(int photonViewId, float disableTimer)
    {
        if (grabbedPhysGrabObject != null)
        {
            grabbedPhysGrabObject.playerGrabbing.Remove(this);
            grabbedPhysGrabObject.grabbed = grabbedPhysGrabObject.playerGrabbing.Count > 0;
        }
        grabbed = false;
        grabbedPhysGrabObject = null;
    }
}

public class PhysGrabBeam : MonoBehaviour
{
    public Transform PhysGrabPointOrigin;
    public Transform PhysGrabPointPuller;
    public Vector3 physGrabPointPullerSmoothPosition;
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Vector3 centerPoint;

    private void Update() => centerPoint = transform.position;
}

public class PhysGrabObjectCollider : MonoBehaviour
{
}

public class PhysGrabObjectCapsuleCollider : MonoBehaviour
{
}

public class PhysGrabObjectMeshCollider : MonoBehaviour
{
}

public class PhysGrabObjectSphereCollider : MonoBehaviour
{
}

public class PhysGrabObjectBoxCollider : MonoBehaviour
{
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
}

// Stand-in for the game's movement and input classes (PlayerMovementController, PlayerAnimationController, PlayerFXController, InputManager, GameSettings, OverlayManager and their enums).
using System.Linq;
using System.Runtime.CompilerServices;
using Cinemachine;
using PurrNet;
using UnityEngine;

public enum MovementState
{
    NORMAL
}

public enum ResolutionMode
{
    Normal,
    Focus,
    Phone
}

public class GameSettings : ScriptableSingleton<GameSettings>
{
    public float WalkSpeed = 4f;
    public float TurboMultiplier = 1.8f;
    public float PopsicleMultiplier = 0.5f;
    public float JumpSpeed = 5f;
    public float FallAcceleration = 20f;
    public float ZoomSpeed = 2f;
    public float ZoomMin = 2f;
    public float ZoomMax = 12f;
    public int _globalMessageLimitCount = 50;
    public int _localMessageLimitCount = 50;

    public int GlobalMessageLimitCount
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _globalMessageLimitCount;
    }

    public int LocalMessageLimitCount
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _localMessageLimitCount;
    }
}

/// <summary>The game's input reader: copies Unity's input each frame.</summary>
public class InputManager : MonoSingleton<InputManager>
{
    public float Horizontal;
    public float Vertical;
    public float MouseX;
    public float MouseY;
    public bool IsShiftKey;
    public bool IsMouseButton1;
    public GameObject MouseOverUIObject;

    public bool IsMouseButton0Down
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
        private set;
    }

    public bool IsMouseButton0Up
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
        private set;
    }

    private void Update()
    {
        Horizontal = Input.GetAxis("Horizontal");
        Vertical = Input.GetAxis("Vertical");
        MouseX = Input.GetAxis("Mouse X");
        MouseY = Input.GetAxis("Mouse Y");
        IsShiftKey = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        IsMouseButton1 = Input.GetMouseButton(1);
        IsMouseButton0Down = Input.GetMouseButtonDown(0);
        IsMouseButton0Up = Input.GetMouseButtonUp(0);
    }
}

public class OverlayManager : MonoSingleton<OverlayManager>
{
    public ResolutionMode ResolutionMode;
}

/// <summary>Moves the local player's character from the input: walk, turbo, jump, fall, camera zoom.</summary>
public class PlayerMovementController : NetworkBehaviour
{
    public CharacterController _characterController;
    public CinemachineVirtualCamera _cinemachineVC;
    public float _currentZoom = 6f;
    public float _cameraYaw;
    public float _cameraPitch;
    public MovementState MovementState;
    public bool IsTurbo;
    public float SpeedY;
    public bool _isLake;
    public PlayerAnimationController _playerAnimationController;

    /// <summary>The lake is a trigger volume tagged "Lake": the player is in the lake while standing inside it.</summary>
    public bool IsLake
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _isLake = FindObjectsOfType<BoxCollider>().Any(lake => lake.CompareTag("Lake") && lake.bounds.Contains(transform.position));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!isOwner) return;
        InputManager input = MonoSingleton<InputManager>.I;
        if (input != null && input.IsMouseButton1) SetCameraRotation(new Vector2(input.MouseX, input.MouseY));
        if (MovementState == MovementState.NORMAL) MovePlayer();
        Zoom();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MovePlayer()
    {
        InputManager input = MonoSingleton<InputManager>.I;
        GameSettings settings = ScriptableSingleton<GameSettings>.I;
        float horizontal = input != null ? input.Horizontal : 0f;
        float vertical = input != null ? input.Vertical : 0f;
        Vector3 direction = transform.forward * vertical + transform.right * horizontal;
        direction.y = 0f;
        if (direction.sqrMagnitude > 1f) direction = direction.normalized;
        float speed = settings.WalkSpeed * (IsTurbo ? settings.TurboMultiplier : 1f);
        PlayerFXController fx = GetComponent<PlayerFXController>();
        if (fx != null && fx.IsPopsicleDouble) speed *= settings.PopsicleMultiplier;
        bool grounded = _characterController == null || _characterController.isGrounded;
        if (grounded && SpeedY < 0f) SpeedY = 0f;
        if (grounded && Input.GetKeyDown(KeyCode.Space)) SpeedY = settings.JumpSpeed;
        else if (!grounded) SpeedY -= settings.FallAcceleration * Time.deltaTime;
        Vector3 motion = (direction * speed + Vector3.up * SpeedY) * Time.deltaTime;
        if (_characterController != null) _characterController.Move(motion);
        else transform.position += motion;
        if (_playerAnimationController != null) _playerAnimationController.SetWalk(direction.sqrMagnitude > 0.0001f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Zoom()
    {
        float scroll = Input.mouseScrollDelta.y;
        if (scroll == 0f) return;
        GameSettings settings = ScriptableSingleton<GameSettings>.I;
        _currentZoom = Mathf.Clamp(_currentZoom - scroll * settings.ZoomSpeed, settings.ZoomMin, settings.ZoomMax);
    }

    public void SetCameraRotation(Vector2 v)
    {
        _cameraYaw += v.x;
        _cameraPitch = Mathf.Clamp(_cameraPitch - v.y, -80f, 80f);
        transform.rotation = Quaternion.Euler(0f, _cameraYaw, 0f);
    }
}

public class PlayerAnimationController : NetworkBehaviour
{
    public PlayerFXController _playerFXController;
    public bool IsWalking;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWalk(bool isWalking)
    {
        IsWalking = isWalking;
        if (_playerFXController != null) _playerFXController.SetPopsicle(isWalking && _playerFXController.IsFreeze);
    }
}

public class PlayerFXController : MonoBehaviour
{
    public bool IsFreeze;
    public bool IsPopsicleDouble;
    public bool IsPopsicle;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPopsicle(bool active)
    {
        IsPopsicle = active || IsPopsicleDouble;
    }
}

// Stand-in for Cinemachine 2.x (namespace Cinemachine): virtual camera components as plain data holders.
using UnityEngine;

namespace Cinemachine
{
    public abstract class CinemachineVirtualCameraBase : MonoBehaviour
    {
        public int Priority = 10;
        public Transform Follow { get; set; }
        public Transform LookAt { get; set; }
    }

    public abstract class CinemachineComponentBase : MonoBehaviour { }

    public class Cinemachine3rdPersonFollow : CinemachineComponentBase
    {
        public float CameraDistance = 2f;
        public Vector3 ShoulderOffset = new Vector3(0.5f, -0.4f, 0f);
        public float VerticalArmLength = 0.4f;
        public float CameraSide = 1f;
    }

    public class CinemachineVirtualCamera : CinemachineVirtualCameraBase
    {
        /// <summary>The pipeline components live on the camera's children, as in Cinemachine 2.</summary>
        public T GetCinemachineComponent<T>() where T : CinemachineComponentBase => GetComponentInChildren<T>(true);
    }

}

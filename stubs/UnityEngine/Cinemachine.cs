// Stand-in for Cinemachine 2.x (namespace Cinemachine): virtual camera components as plain data holders.
using UnityEngine;

namespace Cinemachine
{
    public abstract class CinemachineVirtualCameraBase : MonoBehaviour
    {
    }

    public abstract class CinemachineComponentBase : MonoBehaviour { }

    public class Cinemachine3rdPersonFollow : CinemachineComponentBase
    {
        public float CameraDistance = 2f;
    }

    public class CinemachineVirtualCamera : CinemachineVirtualCameraBase
    {
        /// <summary>The pipeline components live on the camera's children, as in Cinemachine 2.</summary>
        public T GetCinemachineComponent<T>() where T : CinemachineComponentBase => GetComponentInChildren<T>(true);
    }
}

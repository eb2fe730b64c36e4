// Stand-in for the game's singleton bases (MonoSingleton<T>, NetworkSingleton<T>, ScriptableSingleton<T>) and the Steamworks.NET sample SteamManager.
using PurrNet;
using UnityEngine;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T I { get; private set; }

    protected virtual void Awake()
    {
        I = (T)this;
    }
}

public class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
{
    public static T I { get; private set; }

    protected virtual void Awake()
    {
        I = (T)this;
    }
}

public class ScriptableSingleton<T> : ScriptableObject where T : ScriptableSingleton<T>
{
    private static T _instance;

    public static T I
    {
        get
        {
            if (_instance == null) _instance = CreateInstance<T>();
            return _instance;
        }
    }
}

public class SteamManager : MonoBehaviour
{
    /// <summary>
    /// Unlike the Steamworks.NET sample SteamManager, this one never calls SteamAPI.Init;
    /// Initialized just reads SteamStandIn.Initialized.
    /// </summary>
    public static bool Initialized => Steamworks.SteamStandIn.Initialized;
}

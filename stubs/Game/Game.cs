// Stand-in for the game's own types in Assembly-CSharp: only the members that the plug-in, the example and the tests use.
using System;
using UnityEngine;

namespace Backend.SceneLoading {
    public static class SceneLoader { public static bool IsLoadingScene; }
}

namespace __Scripts.Script_Managers {
    public static class GameManager { public static bool IsLoadingGame; }
    public static class BunkerManager { public static bool IsInBunker; }
}

public class Health { public float CurrentValue; }

public class PlayerController : MonoBehaviour {
    public static event Action<PlayerController> OnPlayerCreation;
    public static event Action OnPlayerDestruction;
    public Transform Transform = new Transform();
    public Health Health;
    // Unity calls these when it creates and destroys the player.
    public void Awake() { OnPlayerCreation?.Invoke(this); }
    public void OnDestroy() { OnPlayerDestruction?.Invoke(); }
}

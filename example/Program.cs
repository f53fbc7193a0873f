// The host's part: loads the plug-in as BepInEx does and calls it as Unity does, with the stand-in game's player.
using System.Reflection;
using BepInEx;
using ScavlandLiveMap;
using UnityEngine;
using UnityEngine.SceneManagement;

Paths.ManagedPath = AppContext.BaseDirectory;
var plugin = new Plugin();
void Call(string name) => typeof(Plugin).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);
Call("Awake");
SceneManager.LoadScene("Mapping Scene");
var player = new PlayerController { Health = new Health { CurrentValue = 100 } };
player.Awake();
for (int frame = 0; frame < 300 && plugin.enabled; frame++) {
    player.Transform.position = new Vector3(frame * 0.1f, MathF.Sin(frame * 0.05f), 0);
    Call("LateUpdate");
    Thread.Sleep(16);
}
Call("OnDestroy");

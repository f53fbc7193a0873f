using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using Backend.SceneLoading;
using BepInEx;
using ScavlandLiveMap;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using __Scripts.Script_Managers;

public sealed class PluginTests : IDisposable {
    /// <summary>
    /// Any reaches private and static members alike, so the tests can call Plugin's private methods
    /// and read the static backing fields of PlayerController's events, which share the event
    /// names.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Read as each test instance is built, so Dispose can restore the scene that was active before
    /// the test changed it.
    /// </summary>
    readonly string scene = SceneManager.GetActiveScene().name;
    /// <summary>
    /// Static, so the listener starts once and every test shares this queue.
    /// </summary>
    static readonly BlockingCollection<(string line, string body)> requests = Serve();
    /// <summary>
    /// Written by the test thread and read by the listener thread on each request.
    /// </summary>
    static volatile string config;
    Plugin plugin;
    bool stopped;

    // Plays the local server for the whole class: answers /api/config with `config` and records each request.
    static BlockingCollection<(string line, string body)> Serve() {
        var listener = new HttpListener(); var served = new BlockingCollection<(string line, string body)>();
        listener.Prefixes.Add("http://127.0.0.1:8796/"); listener.Start();
        new Thread(() => {
            while (true) {
                // config is read as each request arrives, so changing it affects only later
                // requests.
                var context = listener.GetContext(); var request = context.Request; string reply = config;
                try {
                    // The line is method, path and token header; with no header it ends in a
                    // space, as in "GET /api/config ".
                    served.Add(($"{request.HttpMethod} {request.Url.AbsolutePath} {request.Headers["X-Live-Map-Token"]}", new StreamReader(request.InputStream).ReadToEnd()));
                    // Only the config path gets config; any other path, such as /api/position,
                    // gets {}.
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(request.Url.AbsolutePath == "/api/config" ? reply : "{}")); context.Response.Close();
                } catch (Exception) {} // the plug-in aborted the request
            }
        }) { IsBackground = true }.Start();
        return served;
    }
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with the t1 config and an
    /// empty queue.
    /// </summary>
    public PluginTests() { config = Config("t1"); while (requests.TryTake(out _)) {} }
    public void Dispose() {
        if (plugin != null && !stopped) Call("OnDestroy");
        while (UnityEngine.Object.FindObjectOfType<UnityEngine.Object>() is UnityEngine.Object item) UnityEngine.Object.Destroy(item);
        SceneManager.LoadScene(scene); SceneLoader.IsLoadingScene = GameManager.IsLoadingGame = BunkerManager.IsInBunker = false;
    }
    /// <summary>
    /// Config("t2") gives {"app":"scavland-live-map-v1","token":"t2"}; more goes just before the
    /// closing brace.
    /// </summary>
    static string Config(string token, string more = "") => "{\"app\":\"scavland-live-map-v1\",\"token\":\"" + token + "\"" + more + "}";
    static object Get(object target, string name) => target.GetType().GetField(name, Any).GetValue(target);
    static object Handlers(string name) => typeof(PlayerController).GetField(name, Any).GetValue(null);
    void Call(string name) { typeof(Plugin).GetMethod(name, Any).Invoke(plugin, null); stopped |= name == "OnDestroy"; }
    (string line, string body) Next() { Assert.True(requests.TryTake(out var request, 5000), "no request"); return request; }
    /// <summary>
    /// Formats with the invariant culture, giving for example "live 4 5 True", so 1.5 never prints
    /// as 1,5.
    /// </summary>
    string Sample() {
        Thread.Sleep(60); Call("LateUpdate"); var sample = Get(plugin, "latest");
        return string.Join(" ", new[] { "status", "x", "y", "active" }.Select(name => Convert.ToString(Get(sample, name), CultureInfo.InvariantCulture)));
    }
    // What Awake does after the build check, which refuses the stand-in build.
    void Start() {
        // The handlers are private, so both they and the sender are bound by name through
        // CreateDelegate.
        plugin = new Plugin(); typeof(Plugin).GetField("subscribed", Any).SetValue(plugin, true);
        PlayerController.OnPlayerCreation += (Action<PlayerController>)Delegate.CreateDelegate(typeof(Action<PlayerController>), plugin, "OnPlayer");
        PlayerController.OnPlayerDestruction += (Action)Delegate.CreateDelegate(typeof(Action), plugin, "OnPlayerGone");
        var sender = new Thread((ThreadStart)Delegate.CreateDelegate(typeof(ThreadStart), plugin, "SendLoop")) { IsBackground = true };
        typeof(Plugin).GetField("sender", Any).SetValue(plugin, sender); sender.Start();
    }

    [Fact]
    public void AwakeRefusesAnUnknownGameBuild() {
        Paths.ManagedPath = AppContext.BaseDirectory; plugin = new Plugin();
        Call("Awake");
        Assert.False(plugin.enabled);
        Assert.Null(Get(plugin, "sender"));
        Assert.Null(Handlers("OnPlayerCreation"));
    }

    [Fact]
    public void SendsTheNewestSampleWithTheServedToken() {
        Start(); SceneManager.LoadScene("Mapping Scene");
        var player = new PlayerController { Health = new Health { CurrentValue = 10 } };
        player.Transform.position = new Vector3(1.5f, -2.25f, 0); player.Awake();
        Call("LateUpdate");
        // The config fetch carries no token; the position post then carries the served t1.
        Assert.Equal("GET /api/config ", Next().line);
        var post = Next();
        Assert.Equal("POST /api/position t1", post.line);
        Assert.Contains(",\"active\":true,\"status\":\"live\",\"scene\":\"Mapping Scene\",\"x\":1.5,\"y\":-2.25}", post.body);
        player.Transform.position = new Vector3(3, -2.25f, 0);
        Sample();
        // A whole float such as 3 is written without a decimal point.
        Assert.Contains("\"x\":3,", Next().body);
        var sender = (Thread)Get(plugin, "sender");
        Call("OnDestroy");
        Assert.False(sender.IsAlive);
        Assert.Null(Handlers("OnPlayerCreation")); Assert.Null(Handlers("OnPlayerDestruction"));
    }

    [Fact]
    public void TellsEachStateApart() {
        Start(); SceneManager.LoadScene("Mapping Scene");
        // Each flag, then each scene name, gives its own status, and every state but live reports
        // 0, 0 and False.
        SceneLoader.IsLoadingScene = true; Assert.Equal("loading 0 0 False", Sample()); SceneLoader.IsLoadingScene = false;
        GameManager.IsLoadingGame = true; Assert.Equal("loading 0 0 False", Sample()); GameManager.IsLoadingGame = false;
        BunkerManager.IsInBunker = true; Assert.Equal("bunker 0 0 False", Sample()); BunkerManager.IsInBunker = false;
        SceneManager.LoadScene("TutorialScene"); Assert.Equal("tutorial 0 0 False", Sample());
        SceneManager.LoadScene("Main Menu"); Assert.Equal("other-scene 0 0 False", Sample());
        SceneManager.LoadScene("Mapping Scene"); Assert.Equal("no-player 0 0 False", Sample());
        // Made without the event reaching the plug-in: found by the search, which runs at most once a second.
        var player = new PlayerController { Health = new Health { CurrentValue = 10 } };
        player.Transform.position = new Vector3(4, 5, 0);
        Assert.Equal("no-player 0 0 False", Sample());
        // Once a second has passed, the search runs again and finds the player.
        Thread.Sleep(1000); Assert.Equal("live 4 5 True", Sample());
        player.Health.CurrentValue = 0; Assert.Equal("dead 0 0 False", Sample());
        player.Health.CurrentValue = 10; player.Transform.position = new Vector3(float.NaN, 5, 0);
        Assert.Equal("invalid-position 0 0 False", Sample());
        // With the player destroyed and its OnDestroy run, the status returns to no-player.
        UnityEngine.Object.Destroy(player); player.OnDestroy();
        Assert.Equal("no-player 0 0 False", Sample());
    }

    [Fact]
    public void RefusesAWrongServerOrALongReplyAndFetchesTheConfigAgain() {
        // This reply has the token but no app field, and the test expects it refused and fetched
        // again.
        config = "{\"token\":\"t1\"}";
        Start(); SceneManager.LoadScene("Mapping Scene"); Sample();
        Assert.Equal("GET /api/config ", Next().line);
        string padded = Config("t1", ",\"pad\":\"\"");
        // Sized so the reply is exactly 4096 characters, and it too is expected to bring another
        // fetch.
        config = Config("t1", ",\"pad\":\"" + new string('x', 4096 - padded.Length) + "\"");
        Assert.Equal("GET /api/config ", Next().line);
        // Only the valid t2 reply leads to a position post, which carries the new token.
        config = Config("t2");
        Assert.Equal("GET /api/config ", Next().line);
        Assert.Equal("POST /api/position t2", Next().line);
    }
}

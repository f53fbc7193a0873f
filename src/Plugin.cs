/*
 * Samples the local player's map position and a status string on Unity's main thread, at most once
 * every 0.05 seconds of unscaled time, and posts the newest sample as JSON to an HTTP server on
 * the loopback address from a background thread. The two threads share only the latest sample,
 * which is guarded by a lock, and an AutoResetEvent that wakes the sender early. Before its first
 * post, the sender reads a config endpoint to check the server's identity and get a token. Any
 * failure drops the token, so the next attempt reads the config again.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Backend.SceneLoading;
using BepInEx;
using BepInEx.Unity.Mono;
using UnityEngine;
using UnityEngine.SceneManagement;
using __Scripts.Script_Managers;

namespace ScavlandLiveMap {
    [BepInPlugin("local.scavland.livemap", "Scavland Live Map", "0.1.0")] [BepInProcess("Scavland.exe")]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Uppercase hex SHA-256 with no dashes, in the form BitConverter produces, compared in
        /// Awake against the game's Assembly-CSharp.dll.
        /// </summary>
        const string ExpectedHash = "059A9D4A801B4DE2B1659A6D98A0BD24651CD8B5EF57C8CA034EACECA9DB0EC5";
        const string Endpoint = "http://127.0.0.1:8796";
        readonly object gate = new object();
        /// <summary>
        /// Auto-reset, so several Set calls between two waits wake the sender only once.
        /// </summary>
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        readonly string session = Guid.NewGuid().ToString("N");
        readonly Stopwatch clock = Stopwatch.StartNew();
        PlayerController player;
        Thread sender;
        volatile bool stopping;
        volatile HttpWebRequest request;
        bool subscribed;
        float nextSample, nextFind;
        int sequence;
        /// <summary>
        /// Each instance is filled in completely before it is stored under the lock and is not
        /// changed afterwards, so the sender reads consistent fields.
        /// </summary>
        sealed class Sample { internal int sequence; internal long sampledAt; internal bool active; internal string status, scene; internal float x, y; }
        Sample latest;

        void Awake() {
            // On a hash mismatch the plugin disables itself before subscribing or starting the
            // thread, so subscribed stays false and OnDestroy has nothing to detach.
            using (var sha = SHA256.Create())
            using (var stream = System.IO.File.OpenRead(System.IO.Path.Combine(Paths.ManagedPath, "Assembly-CSharp.dll")))
                if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != ExpectedHash) { Logger.LogWarning("Unsupported game build. Live Map disabled."); enabled = false; return; }
            PlayerController.OnPlayerCreation += OnPlayer;
            PlayerController.OnPlayerDestruction += OnPlayerGone;
            subscribed = true;
            sender = new Thread(SendLoop) { IsBackground = true, Name = "Scavland Live Map" };
            sender.Start();
            Logger.LogInfo("Live Map ready: read-only position -> 127.0.0.1:8796.");
        }
        /// <summary>
        /// Resetting nextSample makes the next LateUpdate take a sample at once instead of waiting
        /// out the current interval.
        /// </summary>
        void OnPlayer(PlayerController value) { player = value; nextSample = 0; }
        void OnPlayerGone() { player = null; nextSample = 0; }

        void LateUpdate() {
            if (!subscribed || Time.unscaledTime < nextSample) return;
            nextSample = Time.unscaledTime + 0.05f;
            // Fallback for a missed creation event: the costly FindObjectOfType search runs at
            // most once per second while no player is known.
            if (player == null && Time.unscaledTime >= nextFind) { nextFind = Time.unscaledTime + 1f; player = UnityEngine.Object.FindObjectOfType<PlayerController>(); }
            string scene = SceneManager.GetActiveScene().name, status;
            Vector3 position;
            // The checks run in priority order, so loading outranks bunker and the scene checks;
            // only "Mapping Scene" with a living player that has a Transform and Health gives
            // "live".
            if (SceneLoader.IsLoadingScene || GameManager.IsLoadingGame) status = "loading";
            else if (BunkerManager.IsInBunker) status = "bunker";
            else if (scene == "TutorialScene") status = "tutorial";
            else if (scene != "Mapping Scene") status = "other-scene";
            else if (player == null || player.Transform == null || player.Health == null) status = "no-player";
            else if (player.Health.CurrentValue <= 0f) status = "dead";
            else status = "live";
            // Every non-live status reports (0, 0).
            position = status == "live" ? player.Transform.position : Vector3.zero;
            // A NaN or infinite x or y overrides even a live status, because ToString("R") would
            // write "NaN" or "Infinity", which are not valid JSON numbers.
            if (float.IsNaN(position.x) || float.IsInfinity(position.x) || float.IsNaN(position.y) || float.IsInfinity(position.y)) { status = "invalid-position"; position = Vector3.zero; }
            // sampledAt uses the plugin's own stopwatch, so the sender computes ageMs on the same
            // clock.
            var sample = new Sample { sequence = ++sequence, sampledAt = clock.ElapsedMilliseconds, active = status == "live", status = status, scene = scene, x = position.x, y = position.y };
            lock (gate) latest = sample;
            wake.Set();
        }

        string Read(string path, string body, string token) {
            // Kept in the volatile field so that OnDestroy can abort a request that is blocked.
            var current = (HttpWebRequest)WebRequest.Create(Endpoint + path); request = current;
            // With no proxy, loopback traffic goes direct, and the 700 ms limits bound how long
            // one failed attempt blocks the sender.
            current.Proxy = null; current.Timeout = 700; current.ReadWriteTimeout = 700;
            if (body != null) {
                current.Method = "POST"; current.ContentType = "application/json"; current.Headers["X-Live-Map-Token"] = token;
                byte[] bytes = Encoding.UTF8.GetBytes(body); current.ContentLength = bytes.Length;
                using (var output = current.GetRequestStream()) output.Write(bytes, 0, bytes.Length);
            }
            using (var response = current.GetResponse())
            using (var reader = new System.IO.StreamReader(response.GetResponseStream())) {
                char[] data = new char[4096];
                int count = reader.ReadBlock(data, 0, data.Length);
                // A buffer that is completely full may mean more data follows, so a reply of 4096
                // or more characters is rejected rather than cut off.
                if (count == data.Length) throw new System.IO.IOException("Unexpected local response size");
                return new string(data, 0, count);
            }
        }

        /// <summary>
        /// Backslashes are escaped first, so the backslashes added for quotes and control
        /// characters are not doubled. For example, a"b becomes "a\"b".
        /// </summary>
        static string JsonString(string value) { return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\""; }

        void SendLoop() {
            string token = null;
            int delivered = -1;
            bool announced = false;
            while (!stopping) {
                // Returns on Set or after 100 ms, so the stopping flag is checked at least ten
                // times a second.
                wake.WaitOne(100);
                if (stopping) return;
                Sample sample;
                lock (gate) sample = latest;
                // Samples that were overwritten before the sender woke are never sent.
                if (sample == null || sample.sequence == delivered) continue;
                try {
                    if (token == null) {
                        string config = Read("/api/config", null, null);
                        if (!Regex.IsMatch(config, "\"app\"\\s*:\\s*\"scavland-live-map-v1\"")) throw new System.IO.IOException("Wrong server");
                        var match = Regex.Match(config, "\"token\"\\s*:\\s*\"([a-zA-Z0-9_-]+)\"");
                        if (!match.Success) throw new System.IO.IOException("Missing local token");
                        token = match.Groups[1].Value;
                        // Takes the newest sample again, since fetching the config may have used
                        // up to two request timeouts.
                        lock (gate) sample = latest;
                    }
                    // Floats use "R" with the invariant culture, so decimal points stay dots and
                    // the values round-trip exactly.
                    string json = "{\"version\":1,\"session\":" + JsonString(session) + ",\"sequence\":" + sample.sequence + ",\"ageMs\":" + Math.Max(0, clock.ElapsedMilliseconds - sample.sampledAt) + ",\"active\":" + (sample.active ? "true" : "false") + ",\"status\":" + JsonString(sample.status) + ",\"scene\":" + JsonString(sample.scene) + ",\"x\":" + sample.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ",\"y\":" + sample.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "}";
                    // delivered changes only when the post does not throw, so a failed post is
                    // retried with whatever sample is newest at that point.
                    Read("/api/position", json, token); delivered = sample.sequence;
                    if (!announced) { Logger.LogInfo("Connected to local Live Map."); announced = true; }
                } catch {
                    token = null;
                    // Wait before looking for a new token so a closed local
                    // web server cannot create a tight retry loop.
                    for (int i = 0; i < 10 && !stopping; i++) Thread.Sleep(100);
                }
            }
        }

        void OnDestroy() {
            if (subscribed) { PlayerController.OnPlayerCreation -= OnPlayer; PlayerController.OnPlayerDestruction -= OnPlayerGone; }
            // Set wakes the sender so it notices stopping without waiting out its 100 ms timeout,
            // and Abort unblocks a request already in flight.
            stopping = true; wake.Set();
            try { if (request != null) request.Abort(); } catch {}
            // Do not dispose while the sender thread can still use the
            // event.
            if (sender != null && sender.Join(1500)) wake.Dispose();
        }
    }
}

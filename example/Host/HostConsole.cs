// The host's typed commands: run frames, type and click on the HUD, press keys, drive the Fusion
// stand-in's remote peers, and print what a person would see (show) and the scene (scene).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using Fusion;
using LiveKit;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    public sealed class HostConsole
    {
        /// <summary>Frames follow the clock at 60 a second; tests turn this off.</summary>
        public bool Paced = true;

        /// <summary>Runs one command line and returns what it prints.</summary>
        public string Run(string line)
        {
            string[] w = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            string rest = w.Length > 1 ? line.Trim().Substring(w[0].Length).Trim() : "";
            switch (w[0])
            {
                case "wait": Wait(float.Parse(w[1], CultureInfo.InvariantCulture)); return "";
                case "type":
                    Type(w[1], w.Length > 2 ? rest.Substring(w[1].Length).Trim() : "");
                    return "";
                case "click": return Click(w[1]);
                case "row": return Row(int.Parse(w[1]), w[2]);
                case "key": Key(w[1], w[2] == "down"); return "";
                case "press": Press(w[1]); return "";
                case "show": return Show();
                case "scene": return Scene();
                case "peer": return Peer(w);
                case "quit": Application.Quit(); return "";
                default: return "unknown command: " + w[0];
            }
        }

        public void Wait(float seconds)
        {
            var clock = Stopwatch.StartNew();
            int frames = Mathf.RoundToInt(seconds * 60f);
            for (int i = 0; i < frames && !UnityPlayer.QuitRequested; i++)
            {
                UnityPlayer.Frame(1f / 60f);
                if (!Paced) continue;
                int ahead = (int)((i + 1) * 1000 / 60 - clock.ElapsedMilliseconds);
                if (ahead > 0) Thread.Sleep(ahead);
            }
        }

        private static GameHudView Hud => Object.FindFirstObjectByType<GameHudView>();

        /// <summary>The HUD field (or array element) named like "authLoginUser" or "lobbyReadyButtons[0]".</summary>
        private static object Field(string name)
        {
            GameHudView hud = Hud;
            int bracket = name.IndexOf('[');
            string field = bracket >= 0 ? name.Substring(0, bracket) : name;
            object value = hud != null ? typeof(GameHudView).GetField(field)?.GetValue(hud) : null;
            if (bracket >= 0 && value is Array arr)
                value = arr.GetValue(int.Parse(name.Substring(bracket + 1).TrimEnd(']')));
            if (value == null) throw new ArgumentException("no HUD field " + name);
            return value;
        }

        public void Type(string field, string text) => ((TMP_InputField)Field(field)).text = text;

        public string Click(string field) => Click((Button)Field(field), field);

        private static string Click(Button button, string what)
        {
            if (!button.isActiveAndEnabled || !button.IsInteractable()) return what + " can't be clicked";
            button.OnPointerClick(new PointerEventData(EventSystem.current));
            return "";
        }

        /// <summary>Menu rows are numbered from 1 in the order they show.</summary>
        public string Row(int n, string action)
        {
            List<SeriesListRow> rows = Rows();
            if (n < 1 || n > rows.Count) return "no row " + n;
            SeriesListRow row = rows[n - 1];
            Button b = action == "join" ? row.joinButton : action == "open" ? row.openButton : row.watchButton;
            return Click(b, "row " + n + " " + action);
        }

        private static List<SeriesListRow> Rows()
        {
            var rows = new List<SeriesListRow>();
            GameHudView hud = Hud;
            if (hud == null || hud.seriesListRoot == null) return rows;
            foreach (SeriesListRow r in hud.seriesListRoot.GetComponentsInChildren<SeriesListRow>())
                rows.Add(r);
            return rows;
        }

        public void Key(string key, bool down) => Keyboard.current[Enum.Parse<Key>(key, true)].SetPressed(down);

        public void Press(string key)
        {
            Key(key, true);
            Wait(1f / 60f);
            Key(key, false);
        }

        // ---------- peers ----------

        private static string Peer(string[] w)
        {
            NetworkRunner runner = Object.FindFirstObjectByType<NetworkRunner>();
            if (runner == null || !runner.IsRunning) return "no session";
            LobbySession lobby = Object.FindFirstObjectByType<LobbySession>();
            switch (w[1])
            {
                case "join":
                    byte[] token = w.Length > 2 ? Encoding.UTF8.GetBytes(w[2]) : null;
                    PlayerRef p = runner.ConnectPeer(token);
                    return p == PlayerRef.None ? "peer refused" : "peer " + p.PlayerId + " joined";
                case "name":
                    runner.InvokeRpc(PlayerRef.FromRaw(int.Parse(w[2])), lobby, "RPC_SetName", string.Join(" ", w, 3, w.Length - 3));
                    return "";
                case "ready":
                    PlayerRef who = PlayerRef.FromRaw(int.Parse(w[2]));
                    bool ready = false;
                    for (int i = 0; i < LobbySession.SlotCount; i++)
                    {
                        LobbyPlayerState st = lobby.GetPlayer(i);
                        if (st.Occupied && st.Player == who) ready = st.Ready;
                    }
                    runner.InvokeRpc(who, lobby, "RPC_SetReady", (NetworkBool)!ready);
                    return "";
                case "leave":
                    runner.Disconnect(PlayerRef.FromRaw(int.Parse(w[2])));
                    return "";
                default: return "peer join [TOKEN] | name ID NAME | ready ID | leave ID";
            }
        }

        // ---------- show ----------

        /// <summary>The visible HUD: active panels with their texts, inputs and buttons ([off] when not interactable).</summary>
        public string Show()
        {
            GameHudView hud = Hud;
            if (hud == null) return "(no HUD)";
            Canvas canvas = hud.GetComponent<Canvas>();
            if (canvas != null && !canvas.enabled) return "(HUD hidden)";
            var names = new Dictionary<GameObject, string>();
            foreach (FieldInfo f in typeof(GameHudView).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object v = f.GetValue(hud);
                if (v is Array arr)
                {
                    for (int i = 0; i < arr.Length; i++) Name(names, arr.GetValue(i), f.Name + "[" + i + "]");
                }
                else Name(names, v, f.Name);
            }
            var sb = new StringBuilder();
            int row = 0;
            Print(hud.transform, 0, names, sb, ref row);
            return sb.ToString().TrimEnd();
        }

        private static void Name(Dictionary<GameObject, string> names, object v, string name)
        {
            GameObject go = v as GameObject ?? (v as Component)?.gameObject;
            if (go != null && !(v is Canvas) && !(v is AudioSource) && !(v is CanvasGroup) && !(v is GameHudView) && !names.ContainsKey(go))
                names[go] = name;
        }

        private static void Print(Transform t, int depth, Dictionary<GameObject, string> names, StringBuilder sb, ref int row)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                GameObject go = t.GetChild(i).gameObject;
                if (!go.activeSelf) continue;
                Canvas own = go.GetComponent<Canvas>();
                if (own != null && !own.enabled) continue;
                names.TryGetValue(go, out string name);
                string pad = new string(' ', depth * 2);
                var seriesRow = go.GetComponent<SeriesListRow>();
                if (seriesRow != null)
                {
                    row++;
                    sb.Append(pad).Append("row ").Append(row).Append(": ").Append(seriesRow.nameLabel.text);
                    if (seriesRow.statusLabel != null && seriesRow.statusLabel.gameObject.activeSelf)
                        sb.Append("  (").Append(seriesRow.statusLabel.text).Append(')');
                    foreach (Button b in new[] { seriesRow.joinButton, seriesRow.openButton, seriesRow.watchButton })
                    {
                        if (b != null && b.gameObject.activeSelf)
                            sb.Append("  [").Append(b.gameObject.name).Append(b.interactable ? "]" : " off]");
                    }
                    sb.AppendLine();
                    continue;
                }
                var button = go.GetComponent<Button>();
                if (button != null)
                {
                    // A button's own label field (micModeLabel …) wins over its plain caption.
                    string label = null;
                    foreach (TMP_Text t2 in go.GetComponentsInChildren<TMP_Text>())
                        if (label == null || names.ContainsKey(t2.gameObject)) label = t2.text;
                    string n = name ?? go.name;
                    sb.Append(pad).Append('[').Append(n);
                    if (!string.IsNullOrEmpty(label) && label != n) sb.Append(": ").Append(label);
                    sb.AppendLine(button.interactable ? "]" : "] [off]");
                    continue;
                }
                var input = go.GetComponent<TMP_InputField>();
                if (input != null)
                {
                    sb.Append(pad).Append(name ?? go.name).Append(" = \"").Append(input.text)
                        .AppendLine(input.interactable ? "\"" : "\" [off]");
                    continue;
                }
                var text = go.GetComponent<TMP_Text>();
                if (text != null)
                {
                    if (!string.IsNullOrEmpty(text.text)) sb.Append(pad).Append(name ?? go.name).Append(": ").AppendLine(text.text);
                    continue;
                }
                if (name != null && go.transform.childCount > 0)
                {
                    sb.Append(pad).Append(name).AppendLine(":");
                    Print(go.transform, depth + 1, names, sb, ref row);
                }
                else Print(go.transform, depth, names, sb, ref row);
            }
        }

        // ---------- scene ----------

        /// <summary>Active scene objects (not the UI) with position, rotation and their audio, animator and camera state.</summary>
        public string Scene()
        {
            var sb = new StringBuilder();
            sb.Append("scene: ").AppendLine(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            {
                if (t.parent == null) Describe(t, 0, sb);
            }
            Room room = Room.Current;
            if (room != null)
            {
                LocalAudioTrack mic = room.LocalParticipant?.PublishedAudio;
                sb.Append("voice: room=").Append(room.Name).Append(room.IsConnected ? " connected" : " not connected")
                    .AppendLine(mic == null ? " listening" : mic.Muted ? " mic muted" : " mic open");
            }
            return sb.ToString().TrimEnd();
        }

        private static void Describe(Transform t, int depth, StringBuilder sb)
        {
            // The UI shows through `show`; here only its sound.
            AudioSource sound = t.GetComponent<AudioSource>();
            if (!t.gameObject.activeSelf || (t is RectTransform && (sound == null || (sound.clip == null && sound.LastOneShot == null)))) return;
            Vector3 p = t.position, r = t.eulerAngles;
            sb.Append(new string(' ', depth * 2)).Append(t.name)
                .Append(string.Format(CultureInfo.InvariantCulture, "  pos ({0:0.00}, {1:0.00}, {2:0.00}) rot ({3:0;-0;0}, {4:0;-0;0}, {5:0;-0;0})", p.x, p.y, p.z, r.x, r.y, r.z));
            foreach (AudioSource a in t.GetComponents<AudioSource>())
            {
                if (a.clip != null || a.LastOneShot != null)
                    sb.Append(string.Format(CultureInfo.InvariantCulture, "  audio[{0}{1} vol {2:0.00}{3}]", a.clip != null ? a.clip.name : "-",
                        a.isPlaying ? " playing" : "", a.volume, a.LastOneShot != null ? " last " + a.LastOneShot.name : ""));
            }
            Animator anim = t.GetComponent<Animator>();
            if (anim != null)
            {
                sb.Append("  anim[").Append(anim.CurrentState ?? "-");
                sb.Append(string.Format(CultureInfo.InvariantCulture, " @{0:0.00}", anim.CurrentNormalizedTime));
                foreach (KeyValuePair<string, object> kv in anim.Parameters)
                    sb.Append(' ').Append(kv.Key).Append('=').Append(Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
                sb.Append(']');
            }
            Camera cam = t.GetComponent<Camera>();
            if (cam != null) sb.Append(cam == Camera.main ? "  camera[main]" : cam.enabled ? "  camera" : "  camera[off]");
            CinemachineCamera cm = t.GetComponent<CinemachineCamera>();
            if (cm != null) sb.Append("  follows ").Append(cm.Follow != null ? cm.Follow.name : "-");
            PlayerMinigame pm = t.GetComponent<PlayerMinigame>();
            if (pm != null && pm.IsSpawned)
                sb.Append("  player ").Append(pm.Object.InputAuthority.PlayerId).Append(" score ").Append(pm.RawScore)
                    .Append(pm.MovementLocked ? " locked" : "");
            sb.AppendLine();
            if (t is RectTransform) return;
            for (int i = 0; i < t.childCount; i++) Describe(t.GetChild(i), depth + 1, sb);
        }
    }
}

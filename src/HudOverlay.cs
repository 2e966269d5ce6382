/*
 * Draws one IMGUI panel in a chosen screen corner holding a style-points ledger, training stats,
 * or both, as set by the LabState flags. OnGUI scales everything from a 1080-pixel-tall reference,
 * builds styles and a translucent background on first use, and draws through GUILayout. The panel
 * height measured after layout is kept for the next frame so bottom corners can be placed. Values
 * are read from GameRefs, StyleLedger, TrainingStats and MechanicsTweaks on every draw; only the
 * styles and the height persist.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    internal sealed class HudOverlay : MonoBehaviour
    {
        private GUIStyle _title, _text, _small, _box;
        private Texture2D _bg;
        private const float Width = 340f;
        private const float Gap = 8f;
        private float _cachedHeight = 150f;

        private void Ensure()
        {
            if (_bg == null)
            {
                _bg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _bg.SetPixel(0, 0, new Color(0.02f, 0.04f, 0.06f, 0.80f));
                _bg.Apply();
            }
            // Styles are built once, here rather than in field initializers, because GUI.skin can
            // only be read inside OnGUI.
            if (_box != null) return;

            _title = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
            _title.normal.textColor = new Color(0.66f, 0.95f, 0.94f);
            _title.wordWrap = false;
            _text = new GUIStyle(GUI.skin.label) { fontSize = 13 };
            _text.normal.textColor = new Color(0.92f, 0.94f, 0.96f);
            _text.wordWrap = false;
            _small = new GUIStyle(GUI.skin.label) { fontSize = 11 };
            _small.normal.textColor = new Color(0.68f, 0.72f, 0.76f);
            _small.wordWrap = false;
            _title.font = null; _text.font = null; _small.font = null;

            _box = new GUIStyle(GUIStyle.none);
            _box.normal.background = _bg;
            _box.padding = new RectOffset(9, 9, 7, 8);
            _box.margin = new RectOffset(0, 0, 0, 0);
            _box.border = new RectOffset(0, 0, 0, 0);
        }

        private void OnGUI()
        {
            if (!LabState.HudOn && !LabState.StatsOn) return;
            Ensure();

            // Example: a 720-pixel-tall screen gives 0.667, so the 340-wide panel covers about 227
            // real pixels; below 594 pixels the scale stays at 0.55.
            float scale = Screen.height / 1080f;
            if (scale < 0.55f) scale = 0.55f;

            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));

            // corner: 0=TL 1=TR 2=BL 3=BR
            bool right = LabState.HudCorner == 1 || LabState.HudCorner == 3;
            bool bottom = LabState.HudCorner >= 2;
            // Positions are in scaled space, so the screen width and height are divided by the scale
            // before subtracting the panel size and the 18-pixel margin.
            float x = right ? Screen.width / scale - Width - 18f : 18f;
            // _cachedHeight is the previous frame's measured height, because the current one is
            // known only after drawing; the first frames use 150.
            float y = bottom ? Screen.height / scale - _cachedHeight - 18f : 18f;

            GUILayout.BeginArea(new Rect(x, y, Width, 900f));
            GUILayout.BeginVertical(GUIStyle.none);
            if (LabState.HudOn) DrawLedger();
            if (LabState.HudOn && LabState.StatsOn) GUILayout.Space(Gap);
            if (LabState.StatsOn) DrawStats();
            GUILayout.EndVertical();

            float h = GUILayoutUtility.GetLastRect().height;
            // The h > 1 check ignores the placeholder rect GUILayout reports during the layout
            // pass, which would otherwise misplace the panel on the next frame.
            if (h > 1f) _cachedHeight = h;
            GUILayout.EndArea();

            // Restoring the matrix keeps the scale from affecting other OnGUI drawing.
            GUI.matrix = old;
        }

        private void DrawLedger()
        {
            GUILayout.BeginVertical(_box);
            GUILayout.Label("STYLE LEDGER", _title);
            StyleHUD hud = GameRefs.Hud();
            int rank = GameRefs.RankIndex(hud);
            float meter = GameRefs.Meter(hud), max = GameRefs.RankMax(hud);
            string top = "rank " + rank;
            // Example: meter 412.6 and max 500 show 413/500 next 87; the gap is floored at 0 once
            // the meter passes max, and with no max the numbers are left out.
            if (max > 0f) top += "   " + Mathf.RoundToInt(meter) + "/" + Mathf.RoundToInt(max)
                + "   next " + Mathf.Max(0, Mathf.RoundToInt(max - meter));
            if (GameRefs.Combo(hud)) top += "   combo";
            GUILayout.Label(top, _text);

            IReadOnlyList<StyleLedger.Entry> entries = StyleLedger.RecentEntries;
            if (entries.Count == 0)
            {
                GUILayout.Label("no point events yet", _small);
            }
            else
            {
                // Shows at most the last five entries, oldest first.
                int from = Mathf.Max(0, entries.Count - 5);
                for (int i = from; i < entries.Count; i++)
                {
                    StyleLedger.Entry e = entries[i];
                    // Age is measured against unscaled time, so it keeps counting during slow
                    // motion or pause.
                    float age = Time.unscaledTime - e.Time;
                    GUILayout.Label("+" + e.Points + "  " + StyleLedger.Short(e.Name) + "   " + age.ToString("0.0") + "s", _text);
                }
            }
            GUILayout.EndVertical();
        }

        private void DrawStats()
        {
            GUILayout.BeginVertical(_box);
            GUILayout.Label("TRAINING STATS", _title);
            // A value of zero or below means no time has been recorded yet and is shown as a dash.
            string ttk = TrainingStats.LastTtk > 0f ? TrainingStats.LastTtk.ToString("0.00") + "s" : "-";
            string best = TrainingStats.BestTtk > 0f ? TrainingStats.BestTtk.ToString("0.00") + "s" : "-";
            GUILayout.Label("hits " + TrainingStats.Hits + "   weak " + TrainingStats.WeakHits
                + " (" + TrainingStats.WeakRate.ToString("0") + "%)", _text);
            GUILayout.Label("dmg " + TrainingStats.TotalDamage.ToString("0")
                + "   dps " + TrainingStats.CurrentDps.ToString("0.0")
                + "   peak " + TrainingStats.PeakDps.ToString("0.0"), _text);
            GUILayout.Label("streak " + TrainingStats.Streak + "(best " + TrainingStats.BestStreak + ")"
                + "   ttk " + ttk + " best " + best, _text);
            // The previous GUI color is restored afterwards so that only the status line is
            // tinted, orange when any tweak is on.
            Color was = GUI.color;
            GUI.color = MechanicsTweaks.AnyOn ? new Color(1f, 0.74f, 0.36f) : new Color(0.62f, 0.66f, 0.70f);
            GUILayout.Label(MechanicsTweaks.StatusLine(), _small);
            GUI.color = was;
            GUILayout.EndVertical();
        }
    }
}

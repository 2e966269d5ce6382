/*
 * The background component that drives demo recording and replay. While DemoSettings.Enabled it
 * reads the record, play, free-camera, pause and speed keys; every frame it ticks the recorder and
 * the player, and stops a replay once it has finished, which puts the scene back. OnGUI shows the
 * REC / REPLAY hint lines, and OnDestroy saves a running recording and stops a replay. Each step
 * catches its own exceptions.
 */
using System;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    internal sealed class DemoManager : MonoBehaviour
    {
        private readonly DemoRecorder _rec = new DemoRecorder();
        private readonly DemoPlayer _player = new DemoPlayer();

        private void Update()
        {
            try { HandleKeys(); }
            catch (Exception e) { DemoSettings.Log?.LogWarning("[demo] 按键处理异常: " + e.Message); }

            try { _rec.Tick(); }
            catch (Exception e) { DemoSettings.Log?.LogWarning("[demo] 录制刷新异常: " + e.Message); }

            try
            {
                _player.Tick();
                // 播放到末尾即停止并恢复场景。
                if (_player.IsPlaying && _player.IsFinished)
                {
                    _player.Stop();
                    DemoSettings.Log?.LogInfo("[demo] 回放结束。");
                }
            }
            catch (Exception e) { DemoSettings.Log?.LogWarning("[demo] 回放刷新异常: " + e.Message); }
        }

        private void HandleKeys()
        {
            if (!DemoSettings.Enabled) return;
            // 录制键：开始 / 停止并保存（回放中无效）。
            if (Down(DemoSettings.KeyRecord) && !_player.IsPlaying)
            {
                if (_rec.IsRecording) _rec.StopAndSave();
                else _rec.Start();
            }
            // 回放键：停止回放，或播放最新 / 选中的录像（录制中无效）。
            if (Down(DemoSettings.KeyPlay) && !_rec.IsRecording)
            {
                if (_player.IsPlaying)
                {
                    _player.Stop();
                    DemoSettings.Log?.LogInfo("[demo] 回放已停止。");
                }
                else
                {
                    _player.Load(DemoSettings.PlayLatestOnPlay || string.IsNullOrWhiteSpace(DemoSettings.SelectedFile)
                        ? DemoStore.LatestFile() : DemoSettings.SelectedFile);
                }
            }
            if (!_player.IsPlaying) return;
            if (Down(DemoSettings.KeyFreeCam)) _player.ToggleFreeCam();
            if (Down(DemoSettings.KeyPause)) _player.TogglePause();
            if (Down(DemoSettings.KeySpeed)) _player.CycleSpeed();
        }

        // KeyCode.None 表示未绑定。
        private static bool Down(KeyCode k) => k != KeyCode.None && Input.GetKeyDown(k);

        private void OnGUI()
        {
            try
            {
                string text = null;
                if (_rec.IsRecording && DemoSettings.ShowRecordHint)
                    text = "录制中 / REC  " + _rec.FrameCount + " 帧 / frames";
                else if (_player.IsPlaying && DemoSettings.ShowPlayHint)
                {
                    text = $"回放中 / REPLAY  {_player.Progress * 100f:0}%  {_player.Speed}x"
                        + (_player.IsPaused ? "  暂停 / PAUSED" : "")
                        + (_player.IsFreeCam ? "  自由视角 / FREE CAM" : "");
                    string hint = _player.AttackHint;
                    if (hint != null) text += "\n" + hint;
                }
                if (text != null) GUI.Label(new Rect(20f, 20f, Screen.width - 40f, 60f), text);
            }
            catch { }
        }

        private void OnDestroy()
        {
            try { _rec.StopAndSave(); }
            catch (Exception e) { DemoSettings.Log?.LogWarning("[demo] 录像保存失败: " + e.Message); }
            try { _player.Stop(); }
            catch (Exception e) { DemoSettings.Log?.LogWarning("[demo] 回放停止失败: " + e.Message); }
        }
    }
}

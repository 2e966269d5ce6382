/*
 * Keeps demo files as JSON (JsonUtility) in a demos folder under LabState.DataDir. A file is named
 * after its level and the save time, level_yyyyMMdd_HHmmss_fff.json. Lists are newest first by
 * write time. Every call catches its own exceptions and logs a warning, so a disk problem never
 * reaches the recorder, the player or the config page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    /// <summary>
    /// Holds no state of its own: each call goes through RootDir, which creates the folder when
    /// needed, so callers pass bare file names such as those ListFiles returns.
    /// </summary>
    internal static class DemoStore
    {
        private const string Ext = ".json";

        /// <summary>录像目录，首次使用时创建。</summary>
        internal static string RootDir
        {
            get
            {
                string dir = Path.Combine(LabState.DataDir, "demos");
                // CreateDirectory does nothing when the folder already exists, so running it on
                // every access is harmless; a failure is only logged and the path is still
                // returned, leaving the caller's own catch to handle the failed file operation.
                try { Directory.CreateDirectory(dir); }
                catch (Exception e) { DemoSettings.Log?.LogWarning("[demo] 录像目录创建失败: " + e.Message); }
                return dir;
            }
        }

        internal static bool Save(DemoFile file, out string path)
        {
            // Set before the try so the out parameter has a value even when saving fails.
            path = null;
            try
            {
                // 关卡名中的非法文件名字符替换为 _。
                string level = string.Concat((file.level ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                // The milliseconds in the local-time stamp keep two saves in the same second from
                // sharing a name.
                path = Path.Combine(RootDir, level + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + Ext);
                File.WriteAllText(path, JsonUtility.ToJson(file, false));
                return true;
            }
            catch (Exception e)
            {
                DemoSettings.Log?.LogWarning("[demo] 录像保存失败: " + e.Message);
                return false;
            }
        }

        /// <summary>文件不存在、无法解析或没有帧时返回 null。</summary>
        internal static DemoFile Load(string fileName)
        {
            try
            {
                string p = Path.Combine(RootDir, fileName);
                if (!File.Exists(p)) return null;
                DemoFile d = JsonUtility.FromJson<DemoFile>(File.ReadAllText(p));
                // A file that parses but has no frames is treated like a missing one, so callers
                // only need to check for null.
                return d?.frames == null || d.frames.Count == 0 ? null : d;
            }
            catch (Exception e)
            {
                DemoSettings.Log?.LogWarning("[demo] 录像读取失败 " + fileName + ": " + e.Message);
                return null;
            }
        }

        /// <summary>录像文件名，最新的在前。</summary>
        internal static List<string> ListFiles()
        {
            try
            {
                // Equal write times fall back to the name, whose embedded stamp still puts the
                // newer save first.
                return new DirectoryInfo(RootDir).GetFiles("*" + Ext)
                    .OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name)
                    .Select(f => f.Name).ToList();
            }
            catch (Exception e)
            {
                DemoSettings.Log?.LogWarning("[demo] 录像列表读取失败: " + e.Message);
                return new List<string>();
            }
        }

        /// <summary>
        /// Null when the folder has no demo files.
        /// </summary>
        internal static string LatestFile() => ListFiles().FirstOrDefault();

        internal static bool DeleteFile(string name)
        {
            try
            {
                string p = Path.Combine(RootDir, name);
                // A missing file returns false without a warning.
                if (!File.Exists(p)) return false;
                File.Delete(p);
                return true;
            }
            catch (Exception e)
            {
                DemoSettings.Log?.LogWarning("[demo] 录像删除失败 " + name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>返回实际删除的文件数。</summary>
        internal static int DeleteAll() => ListFiles().Count(DeleteFile);
    }
}

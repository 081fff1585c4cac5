/*
 * Every two seconds of game time, scans all types in this assembly for a static bool _notesDone or
 * _noteDone plus a static int _noteTries, and zeroes the counter where the flag is still false and
 * the counter is positive. Install hooks Tick into Ticker. Tick keeps the next run time and a
 * one-shot log flag, and swallows any exception.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 修复"物品介绍旁注抓取失败后不再补抓"：每 2 秒探一次本程序集中所有类型，
    /// 只要某个补丁的 _noteTries>0 且 _notesDone（或 _noteDone）仍为 false，
    /// 就把 _noteTries 归零，让它之后重新抓取。
    /// 只靠"名叫 _notesDone/_noteTries 的静态字段"这个约定。
    /// </summary>
    internal static class NoteRetryFix
    {
        private static float _next;
        private static bool _reported;

        internal static void Install()
        {
            Ticker.Register(Tick);
            Probe.Append("note retry: 已启动（未成功的介绍旁注每 2 秒自动重试）");
        }

        private static void Tick(float dt)
        {
            try
            {
                // _next starts at 0, so the first tick runs at once; a run at time 5.1 sets the
                // next run to 7.1.
                if (Time.time < _next) return;
                _next = Time.time + 2f;
                Type[] types;
                // If type loading throws, this interval is skipped.
                try { types = Assembly.GetExecutingAssembly().GetTypes(); } catch { return; }
                int reset = 0;
                for (int i = 0; i < types.Length; i++)
                {
                    var t = types[i];
                    if (t == null) continue;
                    // If a type has both fields, _notesDone wins over _noteDone.
                    var f = t.GetField("_notesDone", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                         ?? t.GetField("_noteDone", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                    var g = t.GetField("_noteTries", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                    if (f == null || g == null || f.FieldType != typeof(bool) || g.FieldType != typeof(int)) continue;
                    if ((bool)f.GetValue(null)) continue;           // 已经抓到了
                    if ((int)g.GetValue(null) <= 0) continue;      // 还没被访问过（真不需要的就别折腾）
                    g.SetValue(null, 0);
                    reset++;
                }
                // Only the first tick that resets anything logs.
                if (!_reported && reset > 0)
                {
                    _reported = true;
                    Probe.Append("note retry: 已重置 " + reset + " 个补丁的旁注尝试计数（等待本地化表）");
                }
            }
            catch { }
        }
    }
}

/*
 * Runs every CorelDRAW request on one background STA thread that drains a blocking queue of
 * closures. Execute wraps a request in a closure, enqueues it and returns a task that the closure
 * completes with Dispatch's result or with a translated exception. Dispatch routes the action name
 * to a handler, most of them through InDocument. The step field and the cached app object are
 * shared by all jobs, and a COM failure clears app. CreateText retries text creation across
 * language and charset pairs until the requested font holds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace WelteTo
{
    // 每次调用把整段工作投进同一个 STA 线程，所有任务在这一个线程上按顺序执行，
    // 所以不会出现两个任务并发踩 state。
    public sealed partial class CdrHost
    {
        /// <summary>
        /// Jobs run in the order they are added; the constructor's thread is the only consumer and
        /// blocks here between jobs.
        /// </summary>
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Dictionary<string, Snapshot> snapshots = new Dictionary<string, Snapshot>();
        /// <summary>
        /// Written and read only on the queue thread, so it needs no locking.
        /// </summary>
        private string step = ""; // 当前步骤，给报错定位用
        public CdrHost(string host, int parentPid)
        {
            hostExecutable = Path.GetFullPath(host);
            major = FileVersionInfo.GetVersionInfo(host).FileMajorPart;
            parent = parentPid;
            // Throws before the thread is created, so an unsupported host, e.g. file major version
            // 19, leaves no worker behind.
            if (major < 20) throw new Exception("字醒 CorelDRAW 版支持 CorelDRAW 2018（20）及以上版本。");
            // Background, so a waiting queue thread does not keep the process alive.
            var thread = new Thread(() => { foreach (var job in queue.GetConsumingEnumerable()) job(); }) { IsBackground = true, Name = "CorelDRAW" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        // 返回任务与任务表类型一致（object），派发端不必再为 await 装箱类型发愁。
        public Task<object> Execute(string action, Dictionary<string, object> payload)
        {
            var done = new TaskCompletionSource<object>();
            queue.Add(() =>
            {
                // Reset first so a failure log never shows a step left over from an earlier job.
                try { step = ""; done.SetResult(Dispatch(action, payload)); }
                catch (Exception ex)
                {
                    Program.Log("host-exception " + action + " step=" + step + " " + ex.GetType().Name + " " + ex.Message);
                    // 活对象被 CDR 报废后别再复用旧的 app，下一个任务重新取。
                    if (ex is COMException || ex is InvalidComObjectException) app = null;
                    // The caller's awaited task faults with the translated exception instead of
                    // the raw COM or binder one.
                    done.SetException(Friendly(ex));
                }
            });
            return done.Task;
        }
        // 动态 COM 的原文是"缺少函数需要 4 个参数，只提供了 2 个"，用户看了只会觉得软件坏了。
        private static Exception Friendly(Exception ex)
        {
            if (ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                return new Exception("CorelDRAW 不支持这个操作（" + ex.Message + "）。");
            var com = ex as COMException;
            if (com != null)
            {
                // ErrorCode is a signed int; casting lets negative HRESULTs compare with the
                // unsigned literals below.
                var code = (uint)com.ErrorCode;
                if (code == 0x80010001u || code == 0x8001010Au) // 忙 / 拒绝接收
                    return new Exception("CorelDRAW 正忙（可能有对话框或正在编辑文字），请先完成当前操作再重试。");
                if (code == 0x800706BAu || code == 0x80010108u) // RPC 服务器不可用 / 断开连接
                    return new Exception("与 CorelDRAW 的连接已断开，请重新打开字醒。");
                return new Exception("CorelDRAW 操作失败：" + com.Message);
            }
            // Anything else, including the unknown-action exception from Dispatch, passes through
            // unchanged.
            return ex;
        }
        // 按 action 分派；没有对应动作就报"未知操作"。
        private object Dispatch(string action, Dictionary<string, object> p)
        {
            if (action == "ping")
            {
                var a = App();
                return new Dictionary<string, object>
                {
                    { "version", ((int)a.VersionMajor) + "." + ((int)a.VersionMinor) },
                    { "name", "CorelDRAW" },
                };
            }
            if (action == "fonts") return Fonts();
            // Only capture and rebuild receive the payload.
            if (action == "capture") return InDocument((doc) => Capture(doc, p));
            if (action == "rebuild") return InDocument((doc) => Rebuild(doc, p));
            if (action == "mergeText") return InDocument((doc) => MergeText(doc));
            if (action == "splitText") return InDocument((doc) => SplitText(doc));
            throw new Exception("未知操作");
        }
        // 依次试 Tagging 里的语言/字符集组合，直到首个非空白字的字体真的是 family；都不行就用默认组合再建一次。
        private static object CreateText(object layer, double x, double y, string text, string family, float size)
        {
            dynamic target = layer;
            dynamic shape = null;
            // The previous candidate is deleted before each new attempt, so at most one trial
            // shape exists at a time.
            foreach (int[] tag in Tagging)
            {
                if (shape != null)
                {
                    try { shape.Delete(); } catch (Exception) { }
                }
                shape = target.CreateArtisticTextWide(x, y, text, tag[0], tag[1], family, size);
                int first = 0;
                while (first < text.Length - 1 && char.IsWhiteSpace(text[first])) first++;
                string actual;
                try { actual = (string)shape.Text.Story.Range(first, first + 1).Font; }
                catch (Exception) { return shape; }
                if (string.Equals(actual, family, StringComparison.OrdinalIgnoreCase)) return shape;
            }
            if (shape != null)
            {
                try { shape.Delete(); } catch (Exception) { }
            }
            // Reached when no tag matched, or directly when Tagging is empty and shape stays null.
            return target.CreateArtisticTextWide(x, y, text, NoLanguage, DefaultCharSet, family, size);
        }
    }
}

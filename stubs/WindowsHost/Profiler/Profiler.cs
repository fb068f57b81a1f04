// Stand-in for JetBrains.Profiler.SelfApi / JetBrains.Profiler.Api (not served): samples this process while collecting and saves the samples as snapshot files.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace JetBrains.Profiler.SelfApi
{
    public static class DotTrace
    {
        internal static string SnapshotDir;

        public class Config
        {
            internal string Dir;

            public Config SaveToDir(string dir)
            {
                Dir = dir;
                return this;
            }
        }

        /// <summary>Nothing to download: the sampler is built in.</summary>
        public static void EnsurePrerequisite() { }

        public static void Attach(Config config)
        {
            if (SnapshotDir != null)
                throw new InvalidOperationException("The profiler is already attached.");
            SnapshotDir = config.Dir ?? Path.GetTempPath();
        }

        public static void Detach()
        {
            JetBrains.Profiler.Api.MeasureProfiler.StopCollectingData();
            SnapshotDir = null;
        }
    }
}

namespace JetBrains.Profiler.Api
{
    /// <summary>While collecting, samples CPU time, memory and thread count every 100 ms; SaveData writes them as a snapshot.</summary>
    public static class MeasureProfiler
    {
        private static readonly List<string> Samples = new List<string>();
        private static Timer _timer;
        private static int _snapshot;

        public static void StartCollectingData()
        {
            lock (Samples)
                if (SelfApi.DotTrace.SnapshotDir != null && _timer == null)
                    _timer = new Timer(_ => Sample(), null, 0, 100);
        }

        public static void StopCollectingData()
        {
            lock (Samples)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public static void SaveData()
        {
            lock (Samples)
            {
                if (SelfApi.DotTrace.SnapshotDir == null)
                    return;
                Directory.CreateDirectory(SelfApi.DotTrace.SnapshotDir);
                var file = Path.Combine(SelfApi.DotTrace.SnapshotDir, $"snapshot-{Process.GetCurrentProcess().Id}-{++_snapshot}.dtp");
                Samples.Insert(0, "time;cpu_ms;managed_bytes;working_set;threads");
                File.WriteAllLines(file, Samples);
                Samples.Clear();
            }
        }

        private static void Sample()
        {
            using (var p = Process.GetCurrentProcess())
            {
                var line = $"{DateTime.Now:O};{p.TotalProcessorTime.TotalMilliseconds};{GC.GetTotalMemory(false)};{p.WorkingSet64};{p.Threads.Count}";
                lock (Samples)
                    Samples.Add(line);
            }
        }
    }
}

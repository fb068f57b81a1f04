/*
 * Contract for a profiling session: set dependencies, configure the profiler, start and stop
 * collection, then zip and upload the saved snapshots.
 */
using Core.Configuration;
using Telmevo.Agent.FenvoDex;
using System.Threading.Tasks;

namespace Core.Profiling
{
    public interface IProfileApp
    {
        void Init(IFenvoDex fenvoDex, IConfiguration configuration);
        void InitConfiguration();
        void StartProfiling();
        void StopProfiling();
        string CreateSnapshotZipFile();
        Task<bool> UploadSnapshotAsync(string file);
    }
}

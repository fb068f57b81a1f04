/*
 * Runs a dotTrace self-profiling session whose snapshots are saved to the uploader's log folder.
 * Init stores the agent handle and configuration. InitConfiguration creates the uploader and
 * attaches the profiler. CreateSnapshotZipFile and UploadSnapshotAsync both use that uploader, so
 * InitConfiguration must run before them, and Init must run before an upload.
 */
using Core.Configuration;
using Core.Constants;
using JetBrains.Profiler.SelfApi;
using Telmevo.Agent.FenvoDex;
using TelmeVo.Agent.UploadFiles;
using TelmeVo.Agent.UploadFiles.Interfaces;
using System;
using System.IO;
using System.Reflection;
using JetBrains.Profiler.Api;
using System.Threading.Tasks;

namespace Core.Profiling
{
    public class ProfileApp : IProfileApp
    {
        private string _snapshotFolder;
        private IUploadProfilingSnapshot _uploadProfilingSnapshot;
        /// <summary>
        /// Static, so the value from the latest Init call on any instance is used by every
        /// instance.
        /// </summary>
        private static IFenvoDex _fenvoDex;
        private IConfiguration _configuration;

        public void Init(IFenvoDex fenvoDex, IConfiguration configuration)
        {
            _fenvoDex = fenvoDex;
            _configuration = configuration;
        }

        public void InitConfiguration()
        {
            _uploadProfilingSnapshot = new UploadProfilingSnapshot();

            // Sets up the profiler prerequisites before Attach needs them.
            DotTrace.EnsurePrerequisite();

            var config = new DotTrace.Config();

            // Snapshots are written to the folder that the uploader reports.
            _snapshotFolder = _uploadProfilingSnapshot.GetLogFolder();

            config.SaveToDir(_snapshotFolder);
            DotTrace.Attach(config);
        }

        public string CreateSnapshotZipFile()
        {
            return _uploadProfilingSnapshot.CreateZipFile();
        }
        public void StartProfiling()
        {
            MeasureProfiler.StartCollectingData();
        }

        public void StopProfiling()
        {
            // Data is saved before collection stops and the profiler detaches, so the measured
            // interval reaches the snapshot folder.
            MeasureProfiler.SaveData();
            MeasureProfiler.StopCollectingData();
            DotTrace.Detach();
        }

        public async Task<bool> UploadSnapshotAsync(string file)
        {
            return await _uploadProfilingSnapshot.UploadFileAsync(_fenvoDex, _configuration.QpUniqueAgentId, file);
        }

        private (string,bool) GetDotTraceToolsPath()
        {
            bool exist = false;

            // Looks for the tools folder at the root of the drive that holds this assembly. If it
            // is missing, the method prints setup instructions and returns the path with false.
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var dotTracePath = Path.Combine(Path.GetPathRoot(path), "dotTrace.CommandLineTools");

            if (!Directory.Exists(dotTracePath))
            {
                Console.WriteLine("Download DotTrace command tool from https://www.jetbrains.com/profiler/download/#section=commandline");
                Console.WriteLine($"And Unzip in the following path {path} and rename as '{"dotTrace.CommandLineTools"}'");
            }
            else
            {
                exist = true;
            }

            return (dotTracePath, exist);
        }
    }
}

/*
 * Console entry point for the updater: Init builds the container and the dependencies that
 * CheckUpdate needs, then Main runs one update check and waits for it to finish before the process
 * exits.
 */
using System;
using System.Threading.Tasks;
using Core.EventLogger;
using Core.IoCContainer;
using Telmevo.Agent.FenvoDex;
using Core.Configuration;
using TelmeVo.Agent.UploadFiles.Interfaces;
using TelmeVo.Agent.UploadFiles;
using TelmeVo.Agent.Updater;

namespace TelmeVo.Agent.ServerAgent.Updater
{
    class Program
    {
        private static UpdaterBaseContainer _baseContainer;
        private static IFenvoDex _fenvoDex;
        private static IEventLogger _eventLogger;
        private static IConfiguration _configuration;
        private static IUploadFile _uploadInstallLogFile;
        private static CheckUpdate _checkUpdate;

        static void Main(string[] args)
        {
            Init();

            // Blocking on Result keeps Main from returning, and so keeps the process alive, until
            // the check completes; its true/false outcome is discarded.
            _ = Task.Run(async () =>
            {
                return await _checkUpdate.CheckAndVerifyUpdate();
            }).Result;
        }

        static void Init()
        {
            IoCContainer.Configure();
            _baseContainer = new UpdaterBaseContainer();

            _fenvoDex = _baseContainer.FenvoDex;
            _eventLogger = _baseContainer.EventLogger;
            _configuration = _baseContainer.Configuration;
            _uploadInstallLogFile = new UploadInstallLogFile();
            _checkUpdate = new CheckUpdate(_fenvoDex, _eventLogger, _configuration, _uploadInstallLogFile);
        }
    };
}

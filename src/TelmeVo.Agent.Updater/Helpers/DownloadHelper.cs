/*
 * Downloads a file into the system temp folder with the agent credentials in custom headers and
 * returns the saved path; any exception from URI parsing or the download reaches the caller.
 */
using System;
using System.IO;
using System.Net;

namespace TelmeVo.Agent.Updater.Helpers
{
    public class DownloadHelper
    {
        public static string DownloadFile(string remoteUri, string destinationFilename, string agentId, string password)
        {
            var filePath = Path.Combine(Path.GetTempPath(), destinationFilename);

            using (var client = new WebClient())
            {
                try
                {
                    // An invalid remoteUri throws UriFormatException here, before any request is
                    // made.
                    var uri = new Uri(remoteUri);
                    client.Headers.Add("x-access-agentid", agentId);
                    client.Headers.Add("x-access-password", password);
                    client.DownloadFile(uri, filePath);

                    return filePath;

                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
    }
}

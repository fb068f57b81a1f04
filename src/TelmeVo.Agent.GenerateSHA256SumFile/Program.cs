using System.IO;

using Core.CheckSumUtils.Helpers;

namespace TelmeVo.Agent.GenerateSHA256SumFile
{
    class Program
    {
        private static void Main(string[] args)
        {
            // An empty first argument and no argument both fall back to the default installer,
            // since the callee treats null and empty the same.
            string sha256SumInfo = GetSHA256SumInfo((args.Length == 0)? null : args[0]);

            GenerateFile(sha256SumInfo);
        }

        private static string GetSHA256SumInfo(string installerPath="")
        {
            // The default and the output file both resolve against the current folder, so the tool
            // must run from the folder holding the setup file.
            string inputFilePath = Path.Combine(Directory.GetCurrentDirectory(), "Telmevo-Agent-Setup.exe");

            if (string.IsNullOrEmpty(installerPath) == false)
            {
                inputFilePath = installerPath;
            }

            // get the SHA256 check sum for specified input file
            var sha256Sum = Sha256SumComputeHelper.GetSHA256Sum(inputFilePath);

            // construct a string representing the SHA256 Sum Info
            return $"sha256Sum: {sha256Sum}";
        }

        private static void GenerateFile(string textSha256SumInfo)
        {
            // by default we delete the file, if it exists and replace it.
            string outputFilePath = "SHASumInfo.txt";

            // if output file exists, delete it.
            if (File.Exists(outputFilePath))
            {
                File.Delete(outputFilePath);
            }

            // WriteAllText would overwrite anyway; the delete only makes replacement explicit.
            File.WriteAllText(outputFilePath, textSha256SumInfo);
        }
    }
}

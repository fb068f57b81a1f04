using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

namespace Telmevo.Tests
{
    [Collection("CurrentDirectory")]
    public class GenerateSHA256SumFileTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sha-" + Guid.NewGuid().ToString("N"));
        private readonly string _previous = Directory.GetCurrentDirectory();

        public GenerateSHA256SumFileTests()
        {
            Directory.CreateDirectory(_folder);
            Directory.SetCurrentDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_previous);
            Directory.Delete(_folder, true);
        }

        private static void RunMain(params string[] args)
        {
            var main = Assembly.Load("GenerateSHA256SumFile").EntryPoint;
            try { main.Invoke(null, new object[] { args }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        private static string Expected(byte[] content)
        {
            using (var sha = SHA256.Create()) return "sha256Sum: " + Convert.ToBase64String(sha.ComputeHash(content));
        }

        [Fact]
        public void WritesTheSumOfTheDefaultInstallerAndOfAGivenPath()
        {
            File.WriteAllBytes("Telmevo-Agent-Setup.exe", new byte[] { 1, 2, 3 });
            RunMain();
            Assert.Equal(Expected(new byte[] { 1, 2, 3 }), File.ReadAllText("SHASumInfo.txt"));

            var other = Path.Combine(_folder, "other.bin");
            File.WriteAllBytes(other, new byte[] { 9 });
            RunMain(other);
            Assert.Equal(Expected(new byte[] { 9 }), File.ReadAllText("SHASumInfo.txt"));
        }

        [Fact]
        public void AMissingInstallerFailsAndWritesNothing()
        {
            Assert.Throws<FileNotFoundException>(() => RunMain());
            Assert.False(File.Exists("SHASumInfo.txt"));
        }
    }
}

/*
 * Computes a file's SHA-256 digest by streaming its bytes through a CryptoStream and returns the
 * digest Base64-encoded.
 */
namespace Core.CheckSumUtils.Helpers
{
    using System;
    using System.IO;
    using System.Security.Cryptography;

    public class Sha256SumComputeHelper
    {
        public static string GetSHA256Sum(string filePath)
        {
            try
            {
                byte[] hash;
                using (SHA256Managed sha256 = new SHA256Managed())
                {
                    // FileShare.ReadWrite lets other processes keep the file open for reading or
                    // writing while it is hashed.
                    using (Stream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (Stream cryptoStream = new CryptoStream(stream, sha256, CryptoStreamMode.Read))
                        {
                            // Each byte read passes through the hash; reaching end of stream makes
                            // the CryptoStream finalize it.
                            do
                            {
                                // Just read from the stream to enable it to compute checksum
                                // Ignore everything else
                            } while (cryptoStream.ReadByte() != -1);
                            // Hash is only populated after that final block, so it must be read
                            // after the loop ends.
                            hash = sha256.Hash;
                        }
                    }
                }

                // A 32-byte digest becomes a 44-character Base64 string, not hex.
                return Convert.ToBase64String(hash);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}

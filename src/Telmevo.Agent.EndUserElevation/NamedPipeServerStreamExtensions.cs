using System;
using System.IO.Pipes;
using System.Security.Principal;

public static class NamedPipeServerStreamExtensions
{
    /// <summary>
    /// The SID of the user at the other end of the pipe, read while impersonating that user.
    /// Returns null when it cannot be read, for example when the client does not allow
    /// impersonation.
    /// </summary>
    public static SecurityIdentifier GetClientSid(this NamedPipeServerStream pipeServer)
    {
        try
        {
            SecurityIdentifier sid = null;
            pipeServer.RunAsClient(() =>
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    sid = identity.User;
                }
            });
            return sid;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/*
 * Plain Exception outside any namespace; Message comes from Exception, not TelmevoBaseException.
 */
using System;

public class JitException : Exception
{
    public JitException()
    {
    }

    public JitException(string message) : base(message)
    {
    }

    public JitException(string message, Exception inner) : base(message, inner)
    {
    }
}

/*
 * Declares four serializable result statuses: success, failure, forbidden access and error.
 */
using System;
using Core.SocketClient.Attributes;

namespace Core.SocketClient.Enums
{
    [Serializable]
    [EnumNameProvider(AllCaps = true)]
    public enum StatusType
    {
        Success,

        Failed,
        
        Forbidden,

        Error
    }
}

/*
 * Queue contract as MessageQueue implements it: Init supplies dependencies, EnqueueMessage stores
 * and sends a payload, EnqueuePendingMessages resends stored ones, and AckMessage removes one by
 * reference id.
 */
using Core.MessagingQueue.Models;
using System;
using System.Threading.Tasks;

namespace Core.MessagingQueue
{
    public interface IMessageQueue : IDisposable
    {
        #region Init
        bool Init(MessageParams messageParams);
        #endregion

        #region Public Methods

        Task EnqueuePendingMessages();

        Task<bool> EnqueueMessage(object payload, Guid? refId = null, bool isUpdate = false, bool isDelayed = false, bool isInMemory = false);

        Task AckMessage(Guid refId);

        #endregion
    }
}

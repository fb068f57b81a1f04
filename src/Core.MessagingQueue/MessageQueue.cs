/*
 * Stores outgoing payloads as JSON rows in the local database, hands them to the socket client and
 * deletes each row once the send callback reports success. Init must run first, since every other
 * method uses the logger, socket client and database it keeps. EnqueueMessage saves the row
 * (unless in memory) and then sends; a failed send marks the row delayed instead of deleting it.
 * EnqueuePendingMessages resends every stored row, and AckMessage deletes a row looked up by
 * RefId.
 */
using Core.EventLogger;
using Core.MessagingQueue.Models;
using Core.SocketClient;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelmeVo.Agent.LocalDataBase;
using TelmeVo.Agent.LocalDataBase.Models;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Core.MessagingQueue
{
    /// <summary>
    /// MessageQueue
    /// </summary>
    public class MessageQueue : IMessageQueue
    {
        private IEventLogger _eventLogger;
        private ICommandService _socketClient;
        private ILocalDataBase _localDataBase;


        #region Init
        /// <summary>
        /// Returns true only when all three dependencies are non-null; the fields are assigned
        /// either way, and a null messageParams throws here.
        /// </summary>
        public bool Init(MessageParams messageParams)
        {
            _eventLogger = messageParams.EventLogger;
            _socketClient = messageParams.SocketClient;
            _localDataBase = messageParams.LocalDataBase;
            return (_eventLogger != null && _socketClient != null && _localDataBase != null);
        }

        #endregion


        #region Public Methods

        public async Task EnqueuePendingMessages()
        {
            try
            {
                // Resends all stored rows in ascending Id order; a row stays stored until its own
                // send callback reports success.
                var messages = (await _localDataBase.GetAll<DbSet<Message>, Message>(_localDataBase.Messages))
                    .OrderBy(m => m.Id);

                foreach (var message in messages)
                {
                    // The stored row is acknowledged by its own RefId, whatever the payload holds.
                    var payloadObject = JsonConvert.DeserializeObject(message.Payload);

                    // A failed send leaves the row as it is for the next replay; unlike
                    // EnqueueMessage, this path does not set the delayed flag.
                    await _socketClient.SendMessage(message.IsDelayed, payloadObject, async (bool messageSent) =>
                    {
                        if (messageSent)
                            await AckMessage(message.RefId.Value);
                    });
                }
            }
            catch (Exception e)
            {
                // An exception ends the loop, so the rows after the failing one wait for the next
                // call.
                _eventLogger.Log("Exception on EnqueuePendingMessages:" + e.Message,
                    EventLogEntryType.Error, 5000);
            }
        }

        public async Task<bool> EnqueueMessage(object payload, Guid? refId = null, bool isUpdate = false, bool isDelayed = false, bool isInMemory = false)
        {
            // ack changes only inside the send callback; if that callback has not run when
            // SendMessage completes, the method returns false.
            var ack = false;

            try
            {
                // A missing refId gets a fresh Guid; acknowledgement looks the message up by it.
                if (refId == null) refId = Guid.NewGuid();

                var message = new Message
                {
                    RefId = refId,
                    Payload = JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.None),
                    IsUpdate = isUpdate,
                    IsDelayed = isDelayed
                };
                
                // In-memory messages get no row, so they are never replayed by
                // EnqueuePendingMessages and a failed send is not kept.
                if (!isInMemory)
                    await SaveMessage(message);

                // Round-tripping through JSON gives the socket client the same JSON-derived object
                // shape that EnqueuePendingMessages builds from stored rows.
                var payloadObject = JsonConvert.DeserializeObject(message.Payload);

                await _socketClient.SendMessage(message.IsDelayed, payloadObject, async (bool messageSent) =>
                {
                    if (messageSent)
                    {
                        await AckMessage(refId.Value);
                        ack = true;
                    }
                    else
                    {
                        await SetDelayedMessage(refId.Value);
                        ack = false;
                    }
                });

                return ack;
            }
            catch (Exception e)
            {
                // A failure while saving or sending lands here; if the save throws, no send is
                // attempted and the method returns false.
                _eventLogger.Log("Exception on Messaging Queue: " + e.Message, 
                    EventLogEntryType.Error, 5002);
            }

            return ack;
        }

        /// <summary>
        /// Removes the row whose RefId matches; when no row is found, nothing is removed and no
        /// save is made.
        /// </summary>
        public async Task AckMessage(Guid refId)
        {
            var message = await _localDataBase
                .Find<DbSet<Message>, Message>(_localDataBase.Messages, m => m.RefId == refId);

            if (message != null)
            {
                _localDataBase.Remove(_localDataBase.Messages, message);
                await _localDataBase.SaveAllChangesAsync();
            }
        }

        private async Task SaveMessage(Message message)
        {
            await _localDataBase.Add(_localDataBase.Messages, message);
            await _localDataBase.SaveAllChangesAsync();
        }

        /// <summary>
        /// Marks a stored row as delayed, so a later EnqueuePendingMessages resends it with
        /// IsDelayed true; a missing row is left alone.
        /// </summary>
        public async Task SetDelayedMessage(Guid refId)
        {
            var message = await _localDataBase
                .Find<DbSet<Message>, Message>(_localDataBase.Messages, m => m.RefId == refId);

            if (message != null)
            {
                message.IsDelayed = true;
                await _localDataBase.SaveAllChangesAsync();
            }
        }

        #endregion

        #region IDispose

        //Code to detect redundant calls
        private bool disposedValue;

        /// <summary>
        /// Only records that disposal happened; repeat calls do nothing more.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}

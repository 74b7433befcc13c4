using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno.Signaling;
using BRIVERIA.Galteno.Signaling.Security;
using Udt;
using Socket = Udt.Socket;

namespace BRIVERIA.Galteno.P2pTransfer
{
    /// <summary>
    /// Process-wide registry of transfer tasks by Id. It also keeps one listening UDT socket per
    /// signaling channel, which accepts peer connections and hands each one to the task it names.
    /// </summary>
    class P2pTransferTaskManager : GaltenoLog
    {
        public static P2pTransferTaskManager Instance => (_lazyInst.Value);

        public int TaskCount => _tasks.Count;

        /// <summary>
        /// Fails on a duplicate Id. The first task of a channel creates the channel's listener. If
        /// that fails, the task is removed again and told through OnTaskManagerException.
        /// </summary>
        public bool AddTask(P2pTransferTaskBase task)
        {
            P2pTransferTaskBase result = null;
            try
            {
                result = _tasks.GetOrAdd(task.Id, task);
                // GetOrAdd returns the stored task when the Id is already taken. Comparing it with
                // ours tells whether ours was stored.
                if (!result.Equals(task))
                {
                    LogDebug("AddTask() --> Failed to add since another task is already using the same ID [" + task.Id + "].");
                    return false;
                }
                LogDebug($"AddTask() --> Add task ID [{task.Id}] with type [{task.Type}].");

                if (!CreateChannelAsTaskDispacher(task.ChannelId))
                {
                    throw new InvalidOperationException("Failed to create channel as task dispacher.");
                }

                return true;
            }
            catch (Exception e)
            {
                LogFatal(e, "AddTask() --> Error occurs.");
                // result is null only when GetOrAdd itself threw, for example on a null Id.
                if (result != null)
                {
                    RemoveTask(result);
                }

                // Exceptions from the task's own handler are swallowed so AddTask still returns
                // false.
                try
                {
                    if (task != null)
                    {
                        task.OnTaskManagerException(e);
                    }
                }
                catch (System.Exception) { }

                return false;
            }
        }

        /// <summary>
        /// Returns false when the Id is absent. Only drops the registry entry; the task is neither
        /// cancelled nor stopped.
        /// </summary>
        public bool RemoveTask(P2pTransferTaskBase task)
        {
            bool result = false;

            try
            {
                result = _tasks.TryRemove(task.Id, out _);
                if (result)
                {
                    LogDebug("RemoveTask() --> Remove Task [" + task.Id+"]");
                    DisplayCurrentTasks(); 
                }
            }
            catch (Exception e)
            {
                LogFatal(e, "RemoveTask() --> Error occurs.");
                try
                {
                    if (task != null)
                    {
                        task.OnTaskManagerException(e);
                    }
                }
                catch (System.Exception) { }
            }

            return result;
        }

        public P2pTransferTaskBase GetTask(string taskId)
        {
            P2pTransferTaskBase task = null;
            if (_tasks.TryGetValue(taskId, out task))
            {
                return task;
            }
            return null;
        }

        /// <summary>
        /// tasktype is compared with the integer value of P2pTransTaskType.
        /// </summary>
        public int GetTaskCount(Int32 tasktype)
        {
            int count = 0;
            foreach (var pair in _tasks)
            {
                var task = pair.Value;
                if ((int)task.Type == tasktype)
                {
                    count++;
                }
            }
            return count;
        }

        public int GetStreamingTaskCount()
        {
            int count = 0;
            foreach (var pair in _tasks)
            {
                var task = pair.Value;
                if (task.Type == P2pTransTaskType.Streaming)
                {
                    count++;
                }
            }
            return count;
        }

        public void RemoveStreamingTask()
        {
            // Values is a snapshot, so removing while walking it is safe.
            foreach (P2pTransferTaskBase task in _tasks.Values)
            {
                if (task.Type == P2pTransTaskType.Streaming)
                {
                    RemoveTask(task);
                }
            }
        }

        /// <summary>
        /// Every FileReceiving task must be a P2pFileReceivingTask, or the cast here throws.
        /// </summary>
        private void DisplayCurrentTasks()
        {
            LogDebug("DisplayCurrentTasks() -->");

            foreach (var task in _tasks.Values)
            {
                if (task.Type == P2pTransTaskType.FileSending)
                {
                    if( task is FileManager.InProcService.P2pFileSendingTask)
                    { 
                        LogDebug($"  Task ID [{task.Id}]  Type [{task.Type}]  State [{((FileManager.InProcService.P2pFileSendingTask)task).ProgressInfo.state}]");
                    }
                    else if( task is FileManager.InProcService.P2pThumbnailSendingTask)
                    { 
                        LogDebug($"  Task ID [{task.Id}]  Type [{task.Type}]  State [{((FileManager.InProcService.P2pThumbnailSendingTask)task).ProgressInfo.state}]");
                    }
                }
                else if(task.Type== P2pTransTaskType.FileReceiving)
                {
                    LogDebug($"  Task ID [{task.Id}]  Type [{task.Type}]  State [{((FileManager.InProcService.P2pFileReceivingTask)task).ProgressInfo.state}]");
                }
                else
                {
                    LogDebug($"  Task ID [{task.Id}]  Type [{task.Type}]");
                }
            }
        }


        #region --- Channel Functions ---
        /// <summary>
        /// Returns true at once if the channel already has a listener. The check and creation run
        /// under one lock, so two tasks on one channel never bind two listeners.
        /// </summary>
        private bool CreateChannelAsTaskDispacher(string channelId)
        {
            Socket channel = null;
            try
            {
                lock (_channels)
                {
                    if (_channels.TryGetValue(channelId, out channel))
                    {
                        if (channel != null)
                        {
                            LogDebug("CreateChannelAsTaskDispacher() --> Detect channel [" + channelId + "] exists.");
                            return true;
                        }
                    }

                    // The listener binds to the socket used by the channel's signaling receiver,
                    // so that receiver must already be connected.
                    if (!SignalingReceiverManager.Instance.IsConnected(channelId))
                    {
                        throw new InvalidOperationException("SignalingReceiver [" + channelId + "] is not connected.");
                    }

                    // When the signaling connection is lost, the listener and every task on that
                    // channel are removed.
                    EventHandler<string> closedHandler = (s, id) =>
                    {
                        LogDebug("CreateChannelAsTaskDispacher() --> Detect channel has lost connection.");
                        RemoveChannel(channelId);
                    };

                    if (!SignalingReceiverManager.Instance.RegisterFailClosedHandler(channelId, closedHandler))
                    {
                        throw new InvalidOperationException("Failed to register closed handler of SignalingReceiver [" + channelId + "].");
                    }

                    int retryCount;
                    // Allows up to 21 attempts (0 to 20), each failed one followed by a 1 s sleep,
                    // so giving up takes at least 21 s. An exception from Bind or Listen is not
                    // retried; it propagates.
                    for (retryCount = 0; retryCount <= 20; retryCount++)
                    {
                        channel = new Socket(AddressFamily.InterNetwork, SocketType.Stream);
                        try
                        {
                            channel.Bind(SignalingReceiverManager.Instance.GetSocket(channelId));
                            channel.Listen(100);
                        }
                        catch
                        {
                            channel.Close();
                            throw;
                        }
                        LogDebug($"CreateChannelAsTaskDispacher() --> channel.State [{channel.State}].");

                        if(channel.State==SocketState.Listening)
                        {
                            break;
                        }
                        channel.Close();
                        Thread.Sleep(1000); //sleep one sec then next retry
                    }

                    // retryCount is 21 only when no attempt reached Listening.
                    if (retryCount > 20)
                    {
                        throw new Exception("Max retry count exceeds 20 times.");
                    }

                    if (!_channels.TryAdd(channelId, channel))
                    {
                        return false;
                    }
                }

                // Accept blocks, so the accept loop runs on its own task after the lock is
                // released.
                Task.Run(() =>
                {
                    StartChannel(channelId, channel);
                });

                return true;
            }
            catch (Exception e)
            {
                LogFatal(e, "CreateChannelAsTaskDispacher() --> Error occurs.");
                return false;
            }
        }

        /// <summary>
        /// Loops until Accept throws, for example once RemoveChannel closes the socket. That
        /// failure calls RemoveChannel, which returns at once if the channel is already gone.
        /// </summary>
        private void StartChannel(string channelId, Socket channel)
        {
            try
            {
                LogDebug("StartChannel() --> Start dispaching loop.");
                while (true)
                {
                    var worker = channel.Accept(); //Socket blocking will not return caller so client remains connecting while it will do.
                    LogDebug("StartChannel() --> Accept one connection.");
                    Task.Run(() =>//run tasks for diff udt connect
                    {
                        StartChannelWorker(channelId, worker);
                    });
                }
            }
            catch (Exception e)
            {
                LogFatal(e, "StartChannel() --> Error occurs.");
                RemoveChannel(channelId);
            }
        }

        /// <summary>
        /// Each accepted connection must first name a registered task through Verification. On any
        /// failure the connection is closed. Stopped takes the task out of the registry.
        /// </summary>
        private void StartChannelWorker(string channelId, Socket worker)
        {
            P2pTransferTaskBase task = null;
            try
            {
                task = Verification(channelId, worker);
                if (task == null)
                {
                    throw new InvalidOperationException("Verification is failed.");
                }

                // AddStart has no single-run guard, so a streaming task can take more than one
                // connection. Each connection adds another Stopped handler.
                if (task.Type == P2pTransTaskType.Streaming)
                {
                    task.Stopped += (t, e) =>
                    {
                        RemoveTask((P2pTransferTaskBase)t);
                    };
                    task.AddStart(worker);
                }
                else
                {
                    task.Stopped += (t, e) => {
                        RemoveTask((P2pTransferTaskBase)t);
                    };
                    task.Start(worker);
                }
            }
            catch (Exception e)
            {
                LogFatal(e, "StartChannelWorker() --> Error occurs.");

                try
                {
                    if (task != null)
                    {
                        task.OnTaskManagerException(e);
                    }
                    if(worker != null)
                    {
                        worker.Close();
                    }
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Order: take the channel out of the map, close the listener (ending StartChannel's
        /// Accept), then remove the channel's tasks on pool threads. The tasks themselves are not
        /// cancelled.
        /// </summary>
        private void RemoveChannel(string channelId)
        {
            try
            {
                _channels.TryRemove(channelId, out Socket channel);
                // Null means the channel was already removed, so the handler and the accept loop
                // can both call this.
                if (channel == null)
                {
                    return;
                }

                LogDebug("RemoveChannel() --> Remove channel [" + channelId+"]");
                DisplayCurrentChannels();
                channel.Close();

                var tasks = _tasks.Values.Where(t => t.ChannelId == channelId).ToArray();
                foreach (var task in tasks)
                {
                    Task.Run(()=>RemoveTask(task));
                }
            }
            catch (Exception e)
            {
                LogFatal(e, "RemoveChannel() --> Error occurs.");
            }
        }

        private void DisplayCurrentChannels()
        {
            LogDebug("DisplayCurrentChannels() -->");
            foreach(var id in _channels.Keys)
            {
                LogDebug("  Channel ID [" + id + "]");
            }
        }

        /// <summary>
        /// Handshake: the peer sends the channel token followed by a task Id, encrypted with the
        /// channel's secret key. The reply is that task Id encrypted with the task's Blob. Returns
        /// null on any failure.
        /// </summary>
        private P2pTransferTaskBase Verification(string channelId, Socket worker)
        {
            P2pTransferTaskBase task = null;
            try
            {
                // If the handshake is not done after 10 s, the timer closes the worker without
                // lingering. Disposing the timer when the block ends stops it from firing later.
                using (new Timer((_) =>
                {
                    if (worker != null)
                    {
                        worker.LingerState = new LingerOption(false, 0); //Force socket closed

                        worker.Close();
                    }
                }, null, TimeSpan.FromSeconds(10),
                    TimeSpan.FromMilliseconds(Timeout.Infinite)))
                {
                    byte[] buf = new byte[100];

                    // One Receive must carry the whole message, and recvStatus is used as the
                    // ciphertext length. Padded AES output comes in 16-byte blocks, so at most 96
                    // bytes fit in buf and token plus Id can be at most 95 bytes.
                    int recvStatus = worker.Receive(buf, 0, buf.Length);

                    SecureString blob = SignalingReceiverManager.Instance.GetSecretKey(channelId);
                    // decrypt
                    var decrypted = P2pTransSecurityHelper.Decrypt(Encoding.UTF8.GetBytes(SignalingSecurity.ConvertToUNSecureString(blob)), buf, recvStatus);

                    // verfication
                    SecureString inToken = SignalingReceiverManager.Instance.GetToken(channelId);

                    // The token's character count is used to split bytes. This holds for tokens
                    // whose UTF-8 form takes one byte per character, such as ASCII.
                    int tokenLen = SignalingSecurity.ConvertToUNSecureString(inToken).Length;
                    string decryToken = Encoding.UTF8.GetString(decrypted.Take(tokenLen).ToArray());
                    if (decryToken != SignalingSecurity.ConvertToUNSecureString(inToken))
                    {
                        throw new InvalidDataException("Token is invalid");
                    }

                    // The remaining plaintext is the task Id. These exact bytes are sent back as
                    // the ACK.
                    var taskIdBytes = decrypted.Skip(tokenLen).ToArray(); //message
                    string taskId = Encoding.UTF8.GetString(taskIdBytes);
                    LogDebug("Verification() --> Receive task ID [" + taskId + "].");

                    if (!_tasks.TryGetValue(taskId, out task))
                    {
                        throw new InvalidDataException("Unknown task ID [" + taskId + "]");
                    }

                    LogDebug("Verification() --> Task found. Send ACK [" + task.Id + "].");

                    // The ACK is encrypted with the task's own Blob, not with the channel key.
                    byte[] outbuf = P2pTransSecurityHelper.Encrypt(task.Blob, taskIdBytes, taskIdBytes.Length);
                    worker.Send(outbuf, 0, outbuf.Length);

                }
                return task;
            }
            catch (Exception e)
            {
                LogFatal(e, "Verification() --> Failed to verify P2P transfering connection.");
                return null;
            }
        }

        private ConcurrentDictionary<string, Socket> _channels = new ConcurrentDictionary<string, Socket>();
        #endregion

        private ConcurrentDictionary<string, P2pTransferTaskBase> _tasks = new ConcurrentDictionary<string, P2pTransferTaskBase>();

        #region --- Singleton ---
        public P2pTransferTaskManager() { }
        private static Lazy<P2pTransferTaskManager> _lazyInst = new Lazy<P2pTransferTaskManager>(() => new P2pTransferTaskManager());
        #endregion
    }
}

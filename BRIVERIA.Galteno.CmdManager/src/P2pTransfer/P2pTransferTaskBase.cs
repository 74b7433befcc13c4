using System;
using System.Threading;
using System.Threading.Tasks;

using Udt;

namespace BRIVERIA.Galteno.P2pTransfer
{
    /// <summary>
    /// A transfer task that P2pTransferTaskManager stores under its Id. Start runs DoWork once per
    /// run and raises Stopped when it ends, whether it finished or threw.
    /// </summary>
    abstract class P2pTransferTaskBase : GaltenoLog
    {
        #region --- P2pTransferTaskBase ---
        public P2pTransferTaskBase(P2pTransTaskType type, string id, string channelId, byte[] blob)
        {
            _type = type;
            _id = id;
            _channelId = channelId;
            _blob = blob;

            _cancellationLock = new object();
        }

        public bool Register()
        {
            return P2pTransferTaskManager.Instance.AddTask(this);
        }

        public bool Unregister()
        {
            return P2pTransferTaskManager.Instance.RemoveTask(this);
        }

        /// <summary>
        /// Returns false while a run is active. The lock makes concurrent calls start only one run.
        /// The source is set before Task.Run, so CancellationToken is readable inside DoWork.
        /// </summary>
        public bool Start(Socket worker)
        {
            lock (_cancellationLock)
            {
                if (_cancellationSource != null)
                {
                    return false;
                }
                _cancellationSource = new CancellationTokenSource();
            }
            Task.Run(async () =>
            {
                // The source is let go under the lock before it is disposed, so Cancel() never
                // reaches a disposed one.
                using (_cancellationSource)
                {
                    try
                    {
                        await DoWork(worker);
                        OnStopped();
                        Stopped?.Invoke(this, null);
                    }
                    catch (Exception e)
                    {
                        LogCritical($"Start() --> Task [{_id}] failed.", e);
                        OnStopped();
                        Stopped?.Invoke(this, null);
                    }
                    finally
                    {
                        lock (_cancellationLock)
                        {
                            _cancellationSource = null;
                        }
                    }
                }
            });
            return true;
        }

        //AddStreamingTask 專用
        public bool AddStart(Socket worker)
        {
            // DoWork is neither awaited nor given a cancellation source. Its exceptions are not
            // logged here, IsStopped stays true, and Stopped is raised only if the subclass raises
            // it, for example through NotifyStopped.
            DoWork(worker);
            return true;
        }

        protected virtual void NotifyStopped()
        {
            Stopped?.Invoke(this, null);
        }

        /// <summary>
        /// Only signals the token, which DoWork has to observe. Does nothing when no Start run is
        /// active.
        /// </summary>
        public void Cancel()
        {
            lock (_cancellationLock)
            {
                if (_cancellationSource == null)
                {
                    return;
                }

                if (!_cancellationSource.IsCancellationRequested)
                {
                    _cancellationSource.Cancel();
                }
            }
        }
        #endregion

        #region --- Public Properties ---
        /// <summary>
        /// Readable only during a Start run; otherwise _cancellationSource is null.
        /// </summary>
        protected CancellationToken CancellationToken => _cancellationSource.Token;

        /// <summary>
        /// True whenever no Start run holds a source, including before the first Start and during
        /// AddStart.
        /// </summary>
        public bool IsStopped
        {
            get
            {
                lock (_cancellationLock)
                {
                    if (_cancellationSource == null)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public P2pTransTaskType Type => _type;
        public string Id => _id;
        public string ChannelId => _channelId;
        public byte[] Blob => _blob;
        #endregion

        #region --- Public Event ---
        public event EventHandler Stopped;
        #endregion

        #region --- Virtual Methods ---
        public abstract Task DoWork(Socket worker);
        protected abstract void OnStopped();
        public abstract void OnTaskManagerException(Exception exception);
        #endregion

        #region --- Private Members ---
        private P2pTransTaskType _type;
        private string _id;
        private string _channelId;
        private byte[] _blob;

        private object _cancellationLock;
        private CancellationTokenSource _cancellationSource;
        #endregion
    }
}

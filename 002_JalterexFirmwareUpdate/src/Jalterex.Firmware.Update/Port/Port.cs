/*
 * Wraps a device connection behind six async operations: open, close, write, read, wait for
 * removal and wait for arrival. Each follows one pattern: try to take a single-slot lock without
 * waiting, build an optional timeout token linked to the caller's token, call the matching
 * abstract Impl method, log the outcome, and report any exception as a failure value. Subclasses
 * supply only the Impl methods, and the public wrappers here own locking, timeouts, logging and
 * error handling. Because the lock is taken with a zero wait, a second call made while one is in
 * flight fails at once instead of queuing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>
    /// Implements IPort for transports that derive from it. An exception thrown inside an Impl call
    /// is logged and comes back as false, or -1 for reads.
    /// </summary>
    public abstract class Port : IPort, IDisposable
    {
        /// <summary>
        /// Logger named after the port. It is protected so subclasses write under the same
        /// PORT[name] logger.
        /// </summary>
        protected readonly ILog Log;
        /// <summary>
        /// Lets at most one public operation per port run at a time (initial count 1, maximum 1).
        /// Each method releases it in its finally block.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The only state that can change after construction, through SetDeviceType.
        /// </summary>
        private DeviceType _deviceType;

        /// <summary>
        /// Creation is logged before the properties are assigned. deviceType stays Unknown unless a
        /// caller passes one here or later calls SetDeviceType.
        /// </summary>
        protected Port(PortType type, string name, DeviceType deviceType = DeviceType.Unknown)
        {
            Log = LogManager.GetLogger($"PORT[{name}]");
            Log.Info("Created");
            Type = type;
            Name = name;
            _deviceType = deviceType;
        }

        public PortType Type { get; }

        public string Name { get; }

        public DeviceType DeviceType => _deviceType;

        /// <summary>
        /// Does not take _lock, so it can run while another operation on the port is in progress.
        /// </summary>
        public void SetDeviceType(DeviceType deviceType)
        {
            Log.InfoFormat("DeviceType <= {0}", deviceType);
            _deviceType = deviceType;
        }

        /// <summary>
        /// Returns true only when OpenImpl returns true. Lock contention, a false result from
        /// OpenImpl, cancellation, timeout and any exception all give false. A timeout of zero or
        /// less sets no time limit, so only the caller's token can stop the call.
        /// </summary>
        public async Task<bool> OpenAsync(int timeout, CancellationToken cancellationToken = default)
        {
            // Zero-wait attempt: if another operation holds the lock, this fails immediately
            // instead of waiting. The call sits outside the try, so the finally never releases a
            // lock that was not taken. An already-cancelled token makes Wait throw here, and the
            // returned task then ends cancelled rather than returning false.
            if (!_lock.Wait(0, cancellationToken))
            {
                Log.Error("Open failed. Unable to aquire lock.");
                return false;
            }

            // Both stay null when no timeout is set. The finally disposes whichever ones were
            // created.
            CancellationTokenSource timeoutCancellationTokenSource = null;
            CancellationTokenSource cancellationTokenSource = null;

            try
            {
                // Example: a timeout of 3000 with a cancellable caller token gives a linked source
                // that fires on whichever comes first, 3 seconds or the caller's cancel. With
                // CancellationToken.None, the timeout source is used directly because there is
                // nothing to link.
                if (timeout > 0)
                {
                    timeoutCancellationTokenSource = new CancellationTokenSource();
                    timeoutCancellationTokenSource.CancelAfter(timeout);
                    if (cancellationToken.CanBeCanceled)
                        cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token, cancellationToken);
                    else
                        cancellationTokenSource = timeoutCancellationTokenSource;
                    // From here on the parameter holds the combined token, so OpenImpl is bound by
                    // both limits.
                    cancellationToken = cancellationTokenSource.Token;
                }

                var success = await OpenImpl(cancellationToken).ConfigureAwait(false);
                if (success)
                {
                    Log.Info("Opened");
                    return true;
                }
                else
                {
                    Log.Error("Open failed.");
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when OpenImpl throws on the combined token, whether the timeout or the
                // caller fired. Both cases are logged the same way.
                Log.Error("Open cancelled.");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("Open failed.", ex);
                return false;
            }
            finally
            {
                // The lock is released before the sources are disposed. When no caller token was
                // linked, both variables refer to the same source, and it is disposed twice, which
                // CancellationTokenSource tolerates.
                _lock.Release();
                cancellationTokenSource?.Dispose();
                timeoutCancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Same flow as OpenAsync, around CloseImpl. Returns true only if CloseImpl returns true; a
        /// busy lock, a false result, cancellation or an exception give false.
        /// </summary>
        public async Task<bool> CloseAsync(int timeout, CancellationToken cancellationToken = default)
        {
            if (!_lock.Wait(0, cancellationToken))
            {
                Log.Error("Close failed. Unable to aquire lock.");
                return false;
            }

            CancellationTokenSource timeoutCancellationTokenSource = null;
            CancellationTokenSource cancellationTokenSource = null;

            try
            {
                if (timeout > 0)
                {
                    timeoutCancellationTokenSource = new CancellationTokenSource();
                    timeoutCancellationTokenSource.CancelAfter(timeout);
                    if (cancellationToken.CanBeCanceled)
                        cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token, cancellationToken);
                    else
                        cancellationTokenSource = timeoutCancellationTokenSource;
                    cancellationToken = cancellationTokenSource.Token;
                }

                var success = await CloseImpl(cancellationToken).ConfigureAwait(false);
                if (success)
                {
                    Log.Info("Closed");
                    return true;
                }
                else
                {
                    Log.Error("Close failed.");
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                Log.Error("Close cancelled.");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("Close failed.", ex);
                return false;
            }
            finally
            {
                _lock.Release();

                cancellationTokenSource?.Dispose();
                timeoutCancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Same lock and timeout handling as OpenAsync. The timeout defaults to -1, meaning no
        /// limit.
        /// </summary>
        public async Task<bool> WriteAsync(byte[] array, int offset, int count, int timeout = -1, CancellationToken cancellationToken = default)
        {
            if (!_lock.Wait(0, cancellationToken))
            {
                Log.Warn("Write failed. Unable to aquire lock.");
                return false;
            }

            CancellationTokenSource timeoutCancellationTokenSource = null;
            CancellationTokenSource cancellationTokenSource = null;

            try
            {
                if (timeout > 0)
                {
                    timeoutCancellationTokenSource = new CancellationTokenSource();
                    timeoutCancellationTokenSource.CancelAfter(timeout);
                    if (cancellationToken.CanBeCanceled)
                        cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token, cancellationToken);
                    else
                        cancellationTokenSource = timeoutCancellationTokenSource;
                    cancellationToken = cancellationTokenSource.Token;
                }

                // Logged before the write, so the data appears in the log even when WriteImpl then
                // fails or throws.
                Log.InfoFormat("Writing {0} bytes:\n{1}", count, PritifyOperator.Pritify(array, offset, count));
                var success = await WriteImpl(array, offset, count, cancellationToken).ConfigureAwait(false);
                if (success)
                {
                    Log.Debug("Written.");
                    return true;
                }
                else
                {
                    Log.Error("Write failed.");
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                Log.Error("Write cancelled");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("Write failed.", ex);
                return false;
            }
            finally
            {
                _lock.Release();

                cancellationTokenSource?.Dispose();
                timeoutCancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Returns ReadImpl's count unchanged, or -1 when the lock is busy, the read is cancelled
        /// or it throws. A count of 0 is logged as a failure but returned as 0, so callers can tell
        /// 0 from -1.
        /// </summary>
        public async Task<int> ReadAsync(byte[] array, int offset, int count, int timeout = -1, CancellationToken cancellationToken = default)
        {
            if (!_lock.Wait(0, cancellationToken))
            {
                Log.Error("Read failed. Unable to aquire lock.");
                return -1;
            }

            CancellationTokenSource timeoutCancellationTokenSource = null;
            CancellationTokenSource cancellationTokenSource = null;

            try
            {
                if (timeout > 0)
                {
                    timeoutCancellationTokenSource = new CancellationTokenSource();
                    timeoutCancellationTokenSource.CancelAfter(timeout);
                    if (cancellationToken.CanBeCanceled)
                        cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token, cancellationToken);
                    else
                        cancellationTokenSource = timeoutCancellationTokenSource;
                    cancellationToken = cancellationTokenSource.Token;
                }

                var readCount = await ReadImpl(array, offset, count, cancellationToken).ConfigureAwait(false);
                // Only positive counts are logged with data: the readCount bytes starting at
                // offset are passed to the formatter.
                if (readCount > 0)
                {
                    Log.InfoFormat("Read {0} bytes:\n{1}", readCount, PritifyOperator.Pritify(array, offset, readCount));
                }
                else
                {
                    Log.ErrorFormat("Read failed ({0})", readCount);
                }

                return readCount;
            }
            catch (OperationCanceledException)
            {
                Log.Error("Read cancelled");
                return -1;
            }
            catch (Exception ex)
            {
                Log.Error("Read failed", ex);
                return -1;
            }
            finally
            {
                _lock.Release();

                cancellationTokenSource?.Dispose();
                timeoutCancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Holds the lock for the whole wait. Until removal is seen, the wait times out or it is
        /// cancelled, any read or write on this port fails at once.
        /// </summary>
        public async Task<bool> WaitForRemovalAsync(int timeout, CancellationToken cancellationToken = default)
        {
            if (!_lock.Wait(0, cancellationToken))
            {
                Log.Error("Wait for removal failed. Unable to aquire lock.");
                return false;
            }

            CancellationTokenSource timeoutCancellationTokenSource = null;
            CancellationTokenSource cancellationTokenSource = null;

            try
            {
                if (timeout > 0)
                {
                    timeoutCancellationTokenSource = new CancellationTokenSource();
                    timeoutCancellationTokenSource.CancelAfter(timeout);
                    if (cancellationToken.CanBeCanceled)
                        cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token, cancellationToken);
                    else
                        cancellationTokenSource = timeoutCancellationTokenSource;
                    cancellationToken = cancellationTokenSource.Token;
                }

                Log.Info("Waiting for removal ...");
                var success = await WaitForRemovalImpl(cancellationToken).ConfigureAwait(false);
                if (success)
                {
                    Log.Info("Wait for removal completed.");
                    return true;
                }
                else
                {
                    Log.Error("Wait for removal failed.");
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                Log.Error("Wait for removal cancelled.");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("Wait for removal failed.", ex);
                return false;
            }
            finally
            {
                _lock.Release();

                cancellationTokenSource?.Dispose();
                timeoutCancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Same pattern around WaitForArrivalImpl. The lock stays held while waiting, so other
        /// operations on this port fail fast until the wait ends.
        /// </summary>
        public async Task<bool> WaitForArrivalAsync(int timeout, CancellationToken cancellationToken = default)
        {
            if (!_lock.Wait(0, cancellationToken))
            {
                Log.Error("Wait for arrival failed. Unable to aquire lock.");
                return false;
            }

            CancellationTokenSource timeoutCancellationTokenSource = null;
            CancellationTokenSource cancellationTokenSource = null;

            try
            {
                if (timeout > 0)
                {
                    timeoutCancellationTokenSource = new CancellationTokenSource();
                    timeoutCancellationTokenSource.CancelAfter(timeout);
                    if (cancellationToken.CanBeCanceled)
                        cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token, cancellationToken);
                    else
                        cancellationTokenSource = timeoutCancellationTokenSource;
                    cancellationToken = cancellationTokenSource.Token;
                }

                Log.Info("Waiting for arrival ...");
                var success = await WaitForArrivalImpl(cancellationToken).ConfigureAwait(false);
                if (success)
                {
                    Log.Info("Wait for arrival completed.");
                    return true;
                }
                else
                {
                    Log.Error("Wait for arrival failed.");
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                Log.Error("Wait for arrival cancelled.");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("Wait for arrival failed.", ex);
                return false;
            }
            finally
            {
                _lock.Release();

                cancellationTokenSource?.Dispose();
                timeoutCancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Each transport implements these. Here each one is called only from its matching public
        /// method, while _lock is held, with the combined timeout-and-caller token.
        /// </summary>
        protected abstract Task<bool> OpenImpl(CancellationToken cancellationToken);
        protected abstract Task<bool> CloseImpl(CancellationToken cancellationToken);
        protected abstract Task<bool> WriteImpl(byte[] array, int offset, int count, CancellationToken cancellationToken);
        /// <summary>
        /// Returns the number of bytes read. ReadAsync logs a value of 0 or less as a failure and
        /// passes it back to the caller as is.
        /// </summary>
        protected abstract Task<int> ReadImpl(byte[] array, int offset, int count, CancellationToken cancellationToken);
        protected abstract Task<bool> WaitForRemovalImpl(CancellationToken cancellationToken);
        protected abstract Task<bool> WaitForArrivalImpl(CancellationToken cancellationToken);
        /// <summary>
        /// Does nothing in this class; derived ports can override it.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}

/*
 * Drives a serial port through SerialPort.BaseStream, using the same task adapters as the
 * Bluetooth port. Open runs on a task, first trying a baud rate chosen by DeviceType and then
 * falling back to 115200. Reads and writes wrap BeginRead/BeginWrite in state objects that finish
 * on the callback or on cancellation. A cancelled read stays in _pendingRead, and the next reads
 * drain its bytes. Arrival and removal are detected by polling the system's port names for Name.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
	internal sealed class ComPort : Port
	{
		private SerialPort _port;
		private Stream _stream;
		/// <summary>
		/// Holds a read whose BeginRead outlived its cancellation; it is taken by ReadImpl and
		/// cleared by Release.
		/// </summary>
		private ReadState _pendingRead;

		public ComPort(string name, DeviceType deviceType)
			: base(PortType.COM, name, deviceType)
		{
		}

		/// <summary>
		/// Returns true when the port is already open with a stream; otherwise it clears both
		/// fields before opening again.
		/// </summary>
		protected override Task<bool> OpenImpl(CancellationToken cancellationToken)
		{
			if (_port?.IsOpen == true && _stream != null)
				return Task.FromResult(true);

			Release(ref _port, ref _stream);
			// The token only stops the task from starting; once DoOpenAsyncImpl is running, the
			// open is not interrupted.
			return Task.Factory.StartNew(
				 x => ((ComPort)x).DoOpenAsyncImpl(),
				 this,
				 cancellationToken);
		}

		/// <summary>
		/// Example: TSM tries 19200 first and, if that fails, 115200; FMB tries 921600 and then
		/// 115200. Any other type opens once at 115200, because the first check skips a rate equal
		/// to the fallback.
		/// </summary>
		private bool DoOpenAsyncImpl()
		{
			int BaudRate()
			{
				switch (DeviceType)
				{
					case DeviceType.FMB: return 921600;
					case DeviceType.TSM: return 19200;
					default: return 115200;
				}
			}

			var baudRate = BaudRate();
			if (baudRate != 115200 && TryOpen(baudRate, ref _port, ref _stream))
				return true;

			return TryOpen(115200, ref _port, ref _stream);
		}

		/// <summary>
		/// Opens 8N1 with no handshake, DTR and RTS raised, ASCII encoding, CR as the newline and
		/// 5000 ms read and write timeouts. On an exception it logs the rate and releases whatever
		/// was opened.
		/// </summary>
		private bool TryOpen(int baudRate, ref SerialPort port, ref Stream stream)
		{
			try
			{
				port = new SerialPort(Name, baudRate, Parity.None, 8, StopBits.One)
				{
					Encoding = Encoding.ASCII,
					Handshake = Handshake.None,
					NewLine = "\r",
					DtrEnable = true,
					RtsEnable = true,
					WriteTimeout = 5000,
					ReadTimeout = 5000,
				};

				port.Open();
				stream = port.BaseStream;
				// The stream is assigned even when the port reports itself closed, so a false
				// result can leave the fields set.
				return port.IsOpen;
			}
			catch (Exception ex)
			{
				Log.Error($"{nameof(TryOpen)}({baudRate})", ex);
				Release(ref port, ref stream);
				return false;
			}
		}

		protected override Task<bool> CloseImpl(CancellationToken cancellationToken)
		{
			Release(ref _port, ref _stream);
			return Task.FromResult(true);
		}

		#region Write

		/// <summary>
		/// Turns BeginWrite/EndWrite into Task&lt;bool&gt;: true on success, false on error or
		/// cancellation, whichever is recorded first.
		/// </summary>
		private sealed class WriteState
		{
			public static readonly AsyncCallback Callback = x =>
			{
				((WriteState)x.AsyncState).OnCompleted(x);
			};

			private readonly ComPort _port;
			private readonly Stream _stream;
			
			private CancellationTokenRegistration _registration;
			private readonly TaskCompletionSource<bool> _completion = new TaskCompletionSource<bool>();

			public WriteState(ComPort port, Stream stream, CancellationToken cancellationToken)
			{
				_port = port;
				_stream = stream;

				if (cancellationToken.CanBeCanceled)
					_registration = cancellationToken.Register(x => ((WriteState)x).OnCancelled(), this);
			}

			public Task<bool> Task => _completion.Task;

			private void OnCancelled()
			{
				Release();
				_port.OnWriteCancelled();
				_completion.TrySetResult(false);
			}

			private void OnCompleted(IAsyncResult result)
			{
				Release();
				try
				{
					_stream.EndWrite(result);
					_port.OnWriteCompleted();
					_completion.TrySetResult(true);
				}
				catch (Exception ex)
				{
					_port.OnWriteError(ex);
					_completion.TrySetResult(false);
				}
			}

			private void Release()
			{
				_registration.Dispose();
			}
		}

		private void OnWriteCompleted()
		{
			Log.Info("Written");
		}

		private void OnWriteError(Exception exception)
		{
			Log.Error("Write error: ", exception);
		}

		private void OnWriteCancelled()
		{
			Log.Warn("Write Cancelled");
		}

		protected override Task<bool> WriteImpl(byte[] array, int offset, int count, CancellationToken cancellationToken)
		{
			// Reading the field once means a concurrent Release cannot set it to null between the
			// check and BeginWrite.
			var stream = _stream;
			if (stream == null)
				return Task.FromResult(false);
			
			var context = new WriteState(this, stream, cancellationToken);
			stream.BeginWrite(array, offset, count, WriteState.Callback, context);

			return context.Task;
		}

		#endregion Write

		#region Read

		/// <summary>
		/// Same two-result scheme as the Bluetooth read: _completion answers the first caller,
		/// while _received lets later reads take the bytes after a cancellation.
		/// </summary>
		private sealed class ReadState
		{
			public static readonly AsyncCallback Callback = x =>
			{
				((ReadState)x.AsyncState).OnCompleted(x);
			};

			private readonly ComPort _port;
			private readonly Stream _stream;
			
			private CancellationTokenRegistration _registration;
			private readonly TaskCompletionSource<int> _completion = new TaskCompletionSource<int>();
			// The stream's read outlives a cancelled read: the next reads take its bytes.
			private readonly TaskCompletionSource<int> _received = new TaskCompletionSource<int>();
			private int _taken;

			public ReadState(ComPort port, Stream stream, CancellationToken cancellationToken)
			{
				_port = port;
				_stream = stream;

				if (cancellationToken.CanBeCanceled)
					_registration = cancellationToken.Register(x => ((ReadState)x).OnCancelled(), this);
			}

			public Task<int> Task => _completion.Task;

			public ArraySegment<byte> Target { get; set; }

			/// <summary>
			/// Example: EndRead returned 6 and the next read asks for 10; min(6 - 0, 10) = 6 bytes
			/// are copied and the state is not re-queued. A -1 from a failed read is passed on as
			/// -1 with nothing copied.
			/// </summary>
			public async Task<int> TakeAsync(byte[] array, int offset, int count, CancellationToken cancellationToken)
			{
				var cancelled = new TaskCompletionSource<int>();
				using (cancellationToken.Register(() => cancelled.TrySetResult(-1)))
				{
					if (await System.Threading.Tasks.Task.WhenAny(_received.Task, cancelled.Task).ConfigureAwait(false) != _received.Task)
					{
						_port._pendingRead = this;
						return -1;
					}
				}

				var received = Math.Min(_received.Task.Result - _taken, count);
				Array.Copy(Target.Array, Target.Offset + _taken, array, offset, Math.Max(received, 0));
				_taken += Math.Max(received, 0);
				if (_taken < _received.Task.Result)
					_port._pendingRead = this;
				return received;
			}

			/// <summary>
			/// The state is published before completing. If the read had already completed, it got
			/// its data, and the CompareExchange removes the stale entry unless another read
			/// replaced it.
			/// </summary>
			private void OnCancelled()
			{
				Release();
				_port.OnReadCancelled();
				_port._pendingRead = this;
				if (!_completion.TrySetResult(-1))
					Interlocked.CompareExchange(ref _port._pendingRead, null, this);
			}
			
			/// <summary>
			/// The registration is released first so that cancellation cannot race with the result
			/// being published.
			/// </summary>
			private void OnCompleted(IAsyncResult result)
			{
				Release();
				try
				{
					var readed = _stream.EndRead(result);
					_port.OnReadCompleted();
					_received.TrySetResult(readed);
					_completion.TrySetResult(readed);
				}
				catch (Exception ex)
				{
					_port.OnReadError(ex);
					_received.TrySetResult(-1);
					_completion.TrySetResult(-1);
				}
			}

			private void Release()
			{
				_registration.Dispose();
			}
		}

		private void OnReadCompleted()
		{
		}

		private void OnReadError(Exception exception)
		{
			Log.Error("Read error: ", exception);
		}

		private void OnReadCancelled()
		{
			Log.Warn("Read cancelled");
		}

		protected override Task<int> ReadImpl(byte[] array, int offset, int count, CancellationToken cancellationToken)
		{
			var stream = _stream;
			if (stream == null)
				return Task.FromResult(-1);
			
			// A pending read is always drained before a new BeginRead, keeping the bytes in
			// arrival order.
			var pending = Interlocked.Exchange(ref _pendingRead, null);
			if (pending != null)
				return pending.TakeAsync(array, offset, count, cancellationToken);

			var context = new ReadState(this, stream, cancellationToken) { Target = new ArraySegment<byte>(array, offset, count) };
			stream.BeginRead(array, offset, count, ReadState.Callback, context);

			return context.Task;
		}
		#endregion Read

		/// <summary>
		/// Releases the port first, then checks the port list every 10 ms and returns true once
		/// Name, compared ignoring case, is gone. A cancelled delay is swallowed, and the loop
		/// condition then returns false.
		/// </summary>
		protected override async Task<bool> WaitForRemovalImpl(CancellationToken cancellationToken)
		{
			Release(ref _port, ref _stream);

			while (!cancellationToken.IsCancellationRequested)
			{
				var portNames = SerialPort.GetPortNames();
				var found = false;
				foreach (var name in portNames)
				{
					if (string.Equals(name, Name, StringComparison.OrdinalIgnoreCase))
					{
						found = true;
						break;
					}
				}

				if (!found)
					return true;

				try
				{
					await Task.Delay(10, cancellationToken).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
				}
			}

			return false;
		}

		/// <summary>
		/// Waits a full second before each check, so even a port that is already present is
		/// reported after one second at the earliest.
		/// </summary>
		protected override async Task<bool> WaitForArrivalImpl(CancellationToken cancellationToken)
		{
			Release(ref _port, ref _stream);

			while (!cancellationToken.IsCancellationRequested)
			{
				try
				{
					await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					continue;
				}

				var portNames = SerialPort.GetPortNames();
				foreach (var name in portNames)
				{
					if (string.Equals(name, Name, StringComparison.OrdinalIgnoreCase))
						return true;
				}
			}

			return false;
		}

		public override void Dispose()
		{
			Release(ref _port, ref _stream);
		}

		/// <summary>
		/// Also drops any pending read, because its stream is about to be closed; the stream is
		/// closed before its port.
		/// </summary>
		private void Release(ref SerialPort port, ref Stream stream)
		{
			_pendingRead = null;
			Release(Interlocked.Exchange(ref stream, null));
			Release(Interlocked.Exchange(ref port, null));
		}

		private void Release(SerialPort port)
		{
			if (port == null)
				return;

			try
			{
				port.Close();
			}
			catch (Exception ex)
			{
				Log.Warn(nameof(Release) + " - Port." + nameof(SerialPort.Close) + "()", ex);
			}

			try
			{
				port.Dispose();
			}
			catch (Exception ex)
			{
				Log.Warn(nameof(Release) + " - Port." + nameof(SerialPort.Dispose) + "()", ex);
			}
		}

		private void Release(Stream stream)
		{
			if (stream == null)
				return;

			try
			{
				stream.Close();
			}
			catch (Exception ex)
			{
				Log.Warn(nameof(Release) + " - Stream." + nameof(Stream.Close) + "()", ex);
			}

			try
			{
				stream.Dispose();
			}
			catch (Exception ex)
			{
				Log.Warn(nameof(Release) + " - Stream." + nameof(Stream.Dispose) + "()", ex);
			}
		}
	}
}

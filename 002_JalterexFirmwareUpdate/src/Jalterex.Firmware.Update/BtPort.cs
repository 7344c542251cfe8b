/*
 * Connects to a device's Bluetooth serial-port service and turns the socket's Begin/End calls into
 * tasks for the Port base class. Open makes up to five connect attempts a second apart. Reads and
 * writes each build a state object that completes a TaskCompletionSource either from the socket
 * callback or from the cancellation token, whichever comes first. A cancelled read can leave its
 * receive running; the port then keeps that read in _pendingRead, and later reads drain its bytes
 * before any new receive starts. Arrival and removal are detected by repeated device discovery for
 * the endpoint's address.
 */
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using log4net;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Jalterex.FirmwareUpdater
{
	internal sealed class BtPort : Port
	{
		private readonly BluetoothEndPoint _endpoint;
		private BluetoothClient _client;
		private Socket _socket;
		/// <summary>
		/// Set by a cancelled or only partly drained read; ReadImpl takes it atomically, and every
		/// Release clears it.
		/// </summary>
		private ReadState _pendingRead;

		/// <summary>
		/// The name must parse as a Bluetooth address, otherwise ArgumentException is thrown; the
		/// endpoint targets the SerialPort service on that address.
		/// </summary>
		public BtPort(string name, DeviceType deviceType)
			: base(PortType.BlueTooth, name, deviceType)
		{
			if (!BluetoothAddress.TryParse(name, out var address))
				throw new ArgumentException($@"{name} is not a bluetooth address.");

			_endpoint = new BluetoothEndPoint(address, BluetoothService.SerialPort);
		}

		/// <summary>
		/// Returns true at once when a connected client and socket already exist. Otherwise it
		/// stops retrying after five failed attempts or once the token is cancelled, and then
		/// returns false.
		/// </summary>
		protected override async Task<bool> OpenImpl(CancellationToken cancellationToken)
		{
			if (_client?.Connected == true && _socket != null)
				return true;

			// Drops any half-open client or socket so that TryOpen starts from empty fields.
			Release(ref _client, ref _socket);
			for (var attempt = 1; attempt <= 5 && !cancellationToken.IsCancellationRequested; ++attempt)
			{
				if (TryOpen())
					return true;

				// The one-second pause between attempts is cancellable; a cancelled delay throws
				// instead of returning false.
				await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
			}

			return false;
		}

		protected override Task<bool> CloseImpl(CancellationToken cancellationToken)
		{
			Release(ref _client, ref _socket);
			return Task.FromResult(true);
		}

		#region Write

		/// <summary>
		/// Adapts BeginSend/EndSend to Task&lt;bool&gt;: true when EndSend succeeds, false on error
		/// or cancellation.
		/// </summary>
		private sealed class WriteState
		{
			public static readonly AsyncCallback Callback = x =>
			{
				((WriteState)x.AsyncState).OnCompleted(x);
			};

			private readonly BtPort _port;
			private readonly Socket _socket;

			private CancellationTokenRegistration _registration;
			private readonly TaskCompletionSource<bool> _completion = new TaskCompletionSource<bool>();

			public WriteState(BtPort port, Socket socket, CancellationToken cancellationToken)
			{
				_port = port;
				_socket = socket;

				// Tokens that can never be cancelled get no registration, so disposing the default
				// registration in Release does nothing.
				if (cancellationToken.CanBeCanceled)
					_registration = cancellationToken.Register(x => ((WriteState)x).OnCancelled(), this);
			}

			public Task<bool> Task => _completion.Task;

			/// <summary>
			/// The registration is disposed before EndSend, so a later cancellation cannot log a
			/// cancel for a write that has already finished.
			/// </summary>
			private void OnCompleted(IAsyncResult result)
			{
				Release();
				try
				{
					var written = _socket.EndSend(result);
					_port.OnWriteCompleted(written);
					_completion.TrySetResult(true);
				}
				catch (Exception ex)
				{
					_port.OnWriteError(ex);
					_completion.TrySetResult(false);
				}
			}

			/// <summary>
			/// Only the task is completed here; the send itself keeps running, and its callback's
			/// TrySetResult then has no effect.
			/// </summary>
			private void OnCancelled()
			{
				Release();
				_port.OnWriteCancelled();
				_completion.TrySetResult(false);
			}

			private void Release()
			{
				_registration.Dispose();
			}
		}

		private void OnWriteCompleted(int written)
		{
		}

		private void OnWriteCancelled()
		{
			Log.Warn("Write cancelled");
		}

		private void OnWriteError(Exception exception)
		{
			Log.Warn("Write error: {0}", exception);
		}

		/// <summary>
		/// Without a connected client and socket, the write returns false and never touches the
		/// socket.
		/// </summary>
		protected override Task<bool> WriteImpl(byte[] array, int offset, int count, CancellationToken cancellationToken)
		{
			if (_client?.Connected != true || _socket == null)
				return Task.FromResult(false);

			var state = new WriteState(this, _socket, cancellationToken);
			_socket.BeginSend(array, offset, count, SocketFlags.None, WriteState.Callback, state);

			return state.Task;
		}

		#endregion Write

		#region Read

		/// <summary>
		/// Adapts BeginReceive/EndReceive to Task&lt;int&gt;, with -1 standing for error or
		/// cancellation. _completion answers the caller that started the receive; _received records
		/// what the socket actually delivered, for later TakeAsync calls.
		/// </summary>
		private sealed class ReadState
		{
			public static readonly AsyncCallback Callback = x =>
			{
				((ReadState)x.AsyncState).OnCompleted(x);
			};

			private readonly BtPort _port;
			private readonly Socket _socket;

			private CancellationTokenRegistration _registration;
			private readonly TaskCompletionSource<int> _completion = new TaskCompletionSource<int>();
			// The socket's receive outlives a cancelled read: the next reads take its bytes.
			private readonly TaskCompletionSource<int> _received = new TaskCompletionSource<int>();
			/// <summary>
			/// Count of received bytes already handed to later reads through TakeAsync.
			/// </summary>
			private int _taken;

			public ReadState(BtPort port, Socket socket, CancellationToken cancellationToken)
			{
				_port = port;
				_socket = socket;

				if (cancellationToken.CanBeCanceled)
					_registration = cancellationToken.Register(x => ((ReadState)x).OnCancelled(), this);
			}

			public Task<int> Task => _completion.Task;

			/// <summary>
			/// The caller's buffer segment that the receive fills; TakeAsync copies from it at
			/// Target.Offset + _taken.
			/// </summary>
			public ArraySegment<byte> Target { get; set; }

			/// <summary>
			/// Waits for the receive to finish, then copies up to count of its remaining bytes.
			/// Example: the receive got 10 bytes and the next read asks for 4; it returns 4 with
			/// _taken = 4 and becomes pending again. A following read asking for 8 gets min(10 - 4,
			/// 8) = 6, _taken reaches 10, and the state is dropped.
			/// </summary>
			public async Task<int> TakeAsync(byte[] array, int offset, int count, CancellationToken cancellationToken)
			{
				var cancelled = new TaskCompletionSource<int>();
				using (cancellationToken.Register(() => cancelled.TrySetResult(-1)))
				{
					// When this read's token fires first, the state is put back as pending so that
					// its bytes stay available, and -1 is returned.
					if (await System.Threading.Tasks.Task.WhenAny(_received.Task, cancelled.Task).ConfigureAwait(false) != _received.Task)
					{
						_port._pendingRead = this;
						return -1;
					}
				}

				// A failed receive stored -1, so received goes negative and is returned as is;
				// Math.Max keeps the copy length and _taken from going below zero.
				var received = Math.Min(_received.Task.Result - _taken, count);
				Array.Copy(Target.Array, Target.Offset + _taken, array, offset, Math.Max(received, 0));
				_taken += Math.Max(received, 0);
				if (_taken < _received.Task.Result)
					_port._pendingRead = this;
				return received;
			}

			/// <summary>
			/// _received is set before _completion, so a TakeAsync waiting on a cancelled read sees
			/// the byte count as soon as the callback runs.
			/// </summary>
			private void OnCompleted(IAsyncResult result)
			{
				Release();
				try
				{
					var received = _socket.EndReceive(result);
					_port.OnReadCompleted(received);
					_received.TrySetResult(received);
					_completion.TrySetResult(received);
				}
				catch (Exception ex)
				{
					_port.OnReadError(ex);
					_received.TrySetResult(-1);
					_completion.TrySetResult(-1);
				}
			}

			/// <summary>
			/// The state is published as pending before the task is completed. If TrySetResult
			/// fails because the receive already finished and delivered its bytes to the original
			/// caller, the CompareExchange withdraws it, and only if no other read has replaced it
			/// yet.
			/// </summary>
			private void OnCancelled()
			{
				Release();
				_port.OnReadCancelled();
				_port._pendingRead = this;
				if (!_completion.TrySetResult(-1))
					Interlocked.CompareExchange(ref _port._pendingRead, null, this);
			}

			private void Release()
			{
				_registration.Dispose();
			}
		}

		private void OnReadCompleted(int received)
		{
		}

		private void OnReadCancelled()
		{
			Log.Error("Read cancelled");
		}

		private void OnReadError(Exception exception)
		{
			Log.Error("Read error: ", exception);
		}

		protected override Task<int> ReadImpl(byte[] array, int offset, int count, CancellationToken cancellationToken)
		{
			if (_client?.Connected != true || _socket == null)
				return Task.FromResult(-1);

			// Bytes left from a cancelled receive must be consumed first; starting a new receive
			// beside it would deliver data out of order.
			var pending = Interlocked.Exchange(ref _pendingRead, null);
			if (pending != null)
				return pending.TakeAsync(array, offset, count, cancellationToken);

			// The receive writes straight into the caller's array, and Target remembers where, in
			// case the caller cancels and a later read has to take the bytes.
			var state = new ReadState(this, _socket, cancellationToken) { Target = new ArraySegment<byte>(array, offset, count) };
			_socket.BeginReceive(array, offset, count, SocketFlags.None, ReadState.Callback, state);

			return state.Task;
		}

		#endregion Read

		/// <summary>
		/// Repeats whole discovery rounds until one finishes without seeing the address; a round
		/// that ends Found or Cancelled without the token being cancelled starts another.
		/// </summary>
		protected override async Task<bool> WaitForRemovalImpl(CancellationToken cancellationToken)
		{
			var address = _endpoint.Address;
			while (!cancellationToken.IsCancellationRequested)
			{
				var state = new DiscoverDeviceState(address, cancellationToken);
				var result = await state.BeginAsync().ConfigureAwait(false);
				if (result == DiscoverDeviceResult.NotFound)
					return true;
			}

			return false;
		}
		
		protected override async Task<bool> WaitForArrivalImpl(CancellationToken cancellationToken)
		{
			var address = _endpoint.Address;
			while (!cancellationToken.IsCancellationRequested)
			{
				var state = new DiscoverDeviceState(address, cancellationToken);
				var result = await state.BeginAsync().ConfigureAwait(false);
				if (result == DiscoverDeviceResult.Found)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Runs one asynchronous discovery round and reduces it to Found, NotFound or Cancelled,
		/// settling on the first outcome because every path uses TrySetResult.
		/// </summary>
		private sealed class DiscoverDeviceState
		{
			/// <summary>
			/// The handlers are static and route each event to its instance through UserState,
			/// which BeginAsync supplies as this.
			/// </summary>
			private static readonly EventHandler<DiscoverDevicesEventArgs> Progress = (o, e) => ((DiscoverDeviceState)e.UserState).OnProgress(o, e);
			private static readonly EventHandler<DiscoverDevicesEventArgs> Complete = (o, e) => ((DiscoverDeviceState)e.UserState).OnComplete(o, e);

			private readonly BluetoothComponent _component;
			private readonly BluetoothAddress _address;
			private CancellationTokenRegistration _registration;
			private readonly TaskCompletionSource<DiscoverDeviceResult> _completion = new TaskCompletionSource<DiscoverDeviceResult>();

			public DiscoverDeviceState(BluetoothAddress address, CancellationToken cancellationToken)
			{
				_address = address ?? throw new ArgumentNullException(nameof(address));

				if (cancellationToken.CanBeCanceled)
					_registration = cancellationToken.Register(x => ((DiscoverDeviceState)x).OnCancelled(), this);

				_component = new BluetoothComponent();
				_component.DiscoverDevicesProgress += Progress;
				_component.DiscoverDevicesComplete += Complete;
			}

			public Task<DiscoverDeviceResult> BeginAsync()
			{
				// The returned task completes from the progress or completion events, or from the
				// token.
				_component.DiscoverDevicesAsync(255, true, false, false, true, this);
				return _completion.Task;
			}

			/// <summary>
			/// Disposes the component but not the registration, because this runs inside that
			/// registration's callback.
			/// </summary>
			private void OnCancelled()
			{
				_completion.TrySetResult(DiscoverDeviceResult.Cancelled);
				_component.Dispose();
			}

			/// <summary>
			/// Progress can resolve Found early, but it never reports NotFound; only the completion
			/// event decides that.
			/// </summary>
			private void OnProgress(object sender, DiscoverDevicesEventArgs e)
			{
				foreach (var device in e.Devices)
				{
					if (device.DeviceAddress == _address)
					{
						_completion.TrySetResult(DiscoverDeviceResult.Found);
						Release();
						return;
					}
				}

				if (e.Cancelled)
				{
					_completion.TrySetResult(DiscoverDeviceResult.Cancelled);
					Release();
				}
			}

			/// <summary>
			/// An address match wins over the cancelled flag; NotFound is reported only when the
			/// round ended uncancelled and without the address.
			/// </summary>
			private void OnComplete(object sender, DiscoverDevicesEventArgs e)
			{
				foreach (var device in e.Devices)
				{
					if (device.DeviceAddress == _address)
					{
						_completion.TrySetResult(DiscoverDeviceResult.Found);
						Release();
						return;
					}
				}

				if (e.Cancelled)
				{
					_completion.TrySetResult(DiscoverDeviceResult.Cancelled);
					Release();
					return;
				}

				_completion.TrySetResult(DiscoverDeviceResult.NotFound);
				Release();
			}

			private void Release()
			{
				_component.Dispose();
				_registration.Dispose();
			}
		}

		private enum DiscoverDeviceResult
		{
			Cancelled,
			Found,
			NotFound
		}

		public override void Dispose()
		{
			Release(ref _client, ref _socket);
		}

		/// <summary>
		/// Clears the pending read first, so that no stale receive is drained after a reconnect.
		/// The socket is closed before the client that owns it.
		/// </summary>
		private void Release(ref BluetoothClient client, ref Socket socket)
		{
			_pendingRead = null;
			Release(Interlocked.Exchange(ref socket, null));
			Release(Interlocked.Exchange(ref client, null));
		}

		private void Release(BluetoothClient client)
		{
			if (client == null)
				return;

			try
			{
				client.Close();
			}
			catch (Exception e)
			{
				Log.Error(nameof(Release) + " - Client." + nameof(BluetoothClient.Close) + "()", e);
			}

			try
			{
				client.Dispose();
			}
			catch (Exception e)
			{
				Log.Error(nameof(Release) + " - Client." + nameof(BluetoothClient.Dispose) + "()", e);
			}
		}

		private void Release(Socket socket)
		{
			if (socket == null)
				return;

			try
			{
				// A zero timeout gives queued data no time to be sent before the socket closes.
				socket.Close(0);
			}
			catch (Exception ex)
			{
				Log.Warn(nameof(Release) + " - Stream." + nameof(Socket.Close) + "()", ex);
			}

			try
			{
				socket.Dispose();
			}
			catch (Exception ex)
			{
				Log.Warn(nameof(Release) + " - Stream." + nameof(Socket.Dispose) + "()", ex);
			}
		}

		/// <summary>
		/// Assigns the fields directly; on any exception both are released, so a failed attempt
		/// leaves them null for the next try.
		/// </summary>
		private bool TryOpen()
		{
			try
			{
				_client = new BluetoothClient();
				_client.Connect(_endpoint);
				_socket = _client.Client;
				return true;
			}
			catch (Exception ex)
			{
				Log.Error(nameof(TryOpen) + "()", ex);
				Release(ref _client, ref _socket);
				return false;
			}
		}
	}
}

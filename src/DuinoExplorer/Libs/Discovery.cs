using System;
using System.Net;
using System.Net.Sockets;

namespace MonoMobile.Dialogs.Remote.Discovery
{
	#region Delegates

	/// <summary>
	/// Event data for DataReceived events from UsidClient.
	/// </summary>
	public class DataReceivedEventArgs : EventArgs
	{
		public DataReceivedEventArgs() {
		}

		/// <summary>
		/// The endpoint is cast to IPEndPoint, so any other endpoint type throws here.
		/// </summary>
		public DataReceivedEventArgs(byte[] data, EndPoint remoteEndPoint) {
			Data = data;

			RemoteEndPoint = (IPEndPoint)remoteEndPoint;
		}

		public IPEndPoint RemoteEndPoint { get; set; }
		public byte[] Data { get; set; }
	}

	#endregion

	#region Classes

	/// <summary>
	/// Client for sending and receiving UDP messages.
	/// </summary>
	public class UsidClient : IDisposable
	{
		/// <summary>
		/// The UDP client for sending and receiving data
		/// </summary>
		private UdpClient _udpClient;

		/// <summary>
		/// The local endpoint for receiving data
		/// </summary>
		private IPEndPoint _receiveEndPoint;

		/// <summary>
		/// Class used as State for Udp receive callback
		/// </summary>
		private class UdpState
		{
			public IPEndPoint EndPoint { get; set; }
			public UdpClient UdpClient { get; set; }
		}

		/// <summary>
		/// Event that is raised when the UsidClient receives a data package
		/// </summary>
		public event DataReceivedHandler DataReceived;

		/// <summary>
		/// Gets the broadcast address (255.255.255.255)
		/// </summary>
		public static IPAddress BroadcastAddress
		{
			// 0xffffffff has all four bytes set, so byte order does not matter and the result is
			// 255.255.255.255.
			get { return new IPAddress(0xffffffff); }
		}

		private bool _stopped;

		/// <summary>
		/// The local port this UsidClient receives data on
		/// </summary>
		public int LocalPort { get; set; }

		/// <summary>
		/// Should the the UsidClient accept broadcast messages
		/// </summary>
		public bool EnableBroadcast { get; set; }

		/// <summary>
		/// Method invoked on UsidClient.Dispose()/Finalize()
		/// </summary>
		~UsidClient()
		{
			// If Dispose was never called, finalization still closes the socket through Stop.
			Dispose();
		}

		/// <summary>
		/// Starts listening on LocalPort
		/// </summary>
		/// <returns>Returns 'true' if successful; Otherwise 'false'</returns>
		public bool Start()
		{
			//Allready started
			if (_udpClient != null)
				return false;
			// Cleared so that callbacks after a restart are handled again.
			_stopped = false;
			// IPAddress.Any binds every local interface, and a LocalPort of 0 lets the system
			// choose a port.
			_receiveEndPoint = new IPEndPoint(IPAddress.Any, LocalPort);
			_udpClient = new UdpClient(_receiveEndPoint);
			// Copied from the property only here, so later changes to EnableBroadcast take effect
			// at the next Start.
			_udpClient.EnableBroadcast = EnableBroadcast;
		    var udpState = new UdpState {EndPoint = _receiveEndPoint, UdpClient = _udpClient};

		    // Only one receive is ever outstanding, and each callback posts the next one.
		    _udpClient.BeginReceive(requestCallback, udpState);
			return true;
		}

		/// <summary>
		/// Stops listening
		/// </summary>
		/// <returns></returns>
		public bool Stop()
		{
			if (_udpClient == null)
				return false;
			// The flag is set before Close, so the receive that Close completes returns early
			// instead of using the nulled client.
			_stopped = true;
			_udpClient.Close();
			_udpClient = null;
			return true;
		}

		/// <summary>
		/// AsyncCallback for Udp listener
		/// </summary>
		/// <param name="ar"></param>
		private void requestCallback(IAsyncResult ar)
		{
			// After Stop, the pending receive still completes and is ignored here.
			if (_stopped)
				return;
			var udpState = (UdpState)ar.AsyncState;

			var u = udpState.UdpClient;
			var e = udpState.EndPoint;

			try
			{
				// EndReceive overwrites e with the sender's address.
				var requestData = u.EndReceive(ar, ref e);
                var us = new UdpState { EndPoint = _receiveEndPoint, UdpClient = _udpClient };
                // The next receive is posted before the handlers run, so listening continues while
                // a handler is busy.
                _udpClient.BeginReceive(requestCallback, us);
				if (DataReceived != null)
					DataReceived(this, new DataReceivedEventArgs(requestData, e));
			}
			catch (SocketException ex)
			{
				// Aborted means the socket was closed. Any other socket error keeps the listener
				// running by posting a new receive.
				if (ex.ErrorCode != 995) //ERROR_OPERATION_ABORTED
					_udpClient.BeginReceive(requestCallback, new UdpState { EndPoint = _receiveEndPoint, UdpClient = _udpClient });
			}
		}

		/// <summary>
		/// Sends data to an endpoint
		/// </summary>
		/// <param name="address">Address to send data to</param>
		/// <param name="port">Port to send data to</param>
		/// <param name="data">Data to send</param>
		/// <returns>Returns 'true' if successful, otherwise 'false'</returns>
		public bool SendTo(string address, int port, byte[] data)
		{
			// IPAddress.Parse runs outside the try, so bad text throws to the caller instead of
			// returning false.
			return SendTo(IPAddress.Parse(address), port, data);
		}

		/// <summary>
		/// Sends data to an endpoint
		/// </summary>
		/// <param name="address">Address to send data to</param>
		/// <param name="port">Port to send data to</param>
		/// <param name="data">Data to send</param>
		/// <returns>Returns 'true' if successful, otherwise 'false'</returns>
		public bool SendTo(IPAddress address, int port, byte[] data)
		{
			return SendTo(new IPEndPoint(address, port), data);
		}

		/// <summary>
		/// Sends data to an endpoint
		/// </summary>
		/// <param name="endPoint">Endpoint to send data to</param>
		/// <param name="data">Data to send</param>
		/// <returns>Returns 'true' if successful, otherwise 'false'</returns>
		public bool SendTo(IPEndPoint endPoint, byte[] data)
		{
			// Returns false before Start or after Stop.
			if (_udpClient == null)
				return false;
			try
			{
				// Send failures are reported only as a false return, with no exception details.
				_udpClient.Send(data, data.Length, endPoint);
			}
			catch (Exception)
			{
				return (false);
			}
			return true;
		}

		#region IDisposable Members

		/// <summary>
		/// Releases all resources used by this <see cref="UsidClient"/>
		/// </summary>
		public void Dispose()
		{
			Stop();
		}

		#endregion
	}
	#endregion
}

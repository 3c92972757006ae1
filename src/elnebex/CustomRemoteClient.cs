/*
 * Client side of a socket protocol whose command codes must match the host's. Discovery keeps only
 * hosts whose advertised name carries a game id suffix, and touches are sent with a local
 * timestamp. readCommand reads each command's payload and passes the decoded values to the
 * constructor callbacks through ThreadBehaviour.run. Round-trip requests are the exception: they
 * are answered at once with the client's current time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net.Sockets;

using NativeComm.core;
using NativeComm.components.network;
using NativeComm.remote;
using NativeComm.util;


namespace elnebex {
	public class CustomRemoteClient : RemoteClient {
		private const byte COMM_TOUCH_DOWN = 31;
		private const byte COMM_TOUCH_UP = 32;
		private const byte COMM_COLOR = 33;
		private const byte COMM_DATA = 34;
		private const byte COMM_ROUND_TRIP = 35;
		private const byte COMM_STRING = 36;
		
		
		private readonly Action<float, float, float> onColor;
		private readonly Action<byte, byte[]> onRawData;
		private readonly Action<string> onStringData;
		
		/// <summary>
		/// Caps the scratch buffer, so a large declared length is not allocated as one chunk up
		/// front.
		/// </summary>
		private const int READ_CHUNK_SIZE = 64 * 1024;
		
		public CustomRemoteClient(BaseCore core, Action<float, float, float> onColor, Action<byte, byte[]> onRawData, Action<string> onStringData) : base(core) {
			this.onColor = onColor;
			this.onRawData = onRawData;
			this.onStringData = onStringData;
		}
		
		public void startDiscovery(Action<List<CustomDiscoveryServiceInfo>> onDiscoveredServices, Action onError) {
			base.startDiscovery(delegate(List<DiscoveryServiceInfo> services) {
				var fService = new List<CustomDiscoveryServiceInfo>();
				foreach (var info in services) {
					// Hosts advertise "name||=|gameId", so "Lobby||=|7" becomes name Lobby and
					// gameId 7. Names without exactly two non-empty parts are dropped, and
					// byte.Parse throws on a non-numeric suffix or one outside 0–255.
					var split = info.name.Split(new string[]{"||=|"}, StringSplitOptions.RemoveEmptyEntries);
					if (split.Length == 2) {
						var custom = new CustomDiscoveryServiceInfo(info.active, split[0], info.address, info.port, byte.Parse(split[1]));
						fService.Add(custom);
					}
				}
				onDiscoveredServices(fService);
			}, onError);
		}
		
		public void sendTouchDownEvent(byte id) {
			sendTouchEvent(COMM_TOUCH_DOWN, id);
		}
		
		public void sendTouchUpEvent(byte id) {
			sendTouchEvent(COMM_TOUCH_UP, id);
		}
		
		private void sendTouchEvent(byte type, byte id) {
			// Layout is the type byte, the touch id, then the 8-byte DateTime.ToBinary of local
			// time at offsets 2–9.
			var payload = new byte[10];
			payload[0] = type;
			payload[1] = id;
			var binary = BitConverter.GetBytes(DateTime.Now.ToBinary());
			base.checkEndian(binary);
			binary.CopyTo(payload, 2);
			base.sendToHost(payload);
		}
		
		private byte[] readLengthPrefixedData(Socket s) {
			var lengthBinary = new byte[sizeof(int)];
			base.readBytesFromSocket(s, lengthBinary, sizeof(int));
			base.checkEndian(lengthBinary);
			var length = BitConverter.ToInt32(lengthBinary, 0);
			// A negative length is rejected. A length of zero gives an empty array because the
			// loop never runs.
			if (length < 0) {
				throw new Exception("invalid data length");
			}
			
			var chunk = new byte[Math.Min(length, READ_CHUNK_SIZE)];
			using (var result = new MemoryStream()) {
				var remaining = length;
				// Reads in pieces of at most 64 KiB, so a length of 150000 takes 65536, 65536,
				// then 18928 bytes.
				while (remaining > 0) {
					var n = Math.Min(remaining, chunk.Length);
					base.readBytesFromSocket(s, chunk, n);
					result.Write(chunk, 0, n);
					remaining -= n;
				}
				return result.ToArray();
			}
		}
		
		
		protected override void readCommand(Socket s, byte command, byte[] buf) {
			switch (command) {
				case COMM_COLOR: {
					// Three floats, 12 bytes, are read without checkEndian, which matches the host
					// packing them raw.
					base.readBytesFromSocket(s, buf, sizeof(float) * 3);
					var r = BitConverter.ToSingle(buf, 0);
					var g = BitConverter.ToSingle(buf, 4);
					var b = BitConverter.ToSingle(buf, 8);
					ThreadBehaviour.run(delegate {
						onColor(r, g, b);
					});
				} break;
				case COMM_DATA: {
					base.readBytesFromSocket(s, buf, 1);
					var type = buf[0];
					var data = readLengthPrefixedData(s);
					ThreadBehaviour.run(delegate {
						onRawData(type, data);
					});
				} break;
				case COMM_ROUND_TRIP: {
					base.readBytesFromSocket(s, buf, 1);
					// Reuses buf as the reply: the command, the echoed request id, then this
					// client's time, 10 bytes in total, so buf must hold at least 10.
					buf[1] = buf[0];
					buf[0] = COMM_ROUND_TRIP;
					var binary = BitConverter.GetBytes(DateTime.Now.ToBinary());
					base.checkEndian(binary);
					binary.CopyTo(buf, 2);
					RemoteBase.sendData(s, buf, 1 + 1 + sizeof(long));
				} break;
				case COMM_STRING: {
					var dataBinary = readLengthPrefixedData(s);
					string str = Encoding.UTF8.GetString(dataBinary);
					ThreadBehaviour.run(delegate {
						onStringData(str);
					});
				} break;
			}
		}
	}
}

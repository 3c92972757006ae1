/*
 * Host side of the protocol. It advertises its name with a game id suffix, sends color, binary and
 * string messages to clients, and turns client touch events into host-time events. On each
 * connection it starts up to five round trips, and every reply records the client's clock for that
 * request and triggers the next. DelayReg averages the resulting offsets and uses them to shift
 * touch timestamps. Per-client timing state lives in delayReg and is dropped on disconnect.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Net.Sockets;

using NativeComm.core;
using NativeComm.remote;
using NativeComm.util;


namespace elnebex {
	public class CustomRemoteHost : RemoteHost {
		private const byte COMM_TOUCH_DOWN = 31;
		private const byte COMM_TOUCH_UP = 32;
		private const byte COMM_COLOR = 33;
		private const byte COMM_DATA = 34;
		private const byte COMM_ROUND_TRIP = 35;
		private const byte COMM_STRING = 36;
		
		
		private readonly Action<int, bool, byte, DateTime> onTouch;
		
		private readonly Dictionary<int, DelayReg> delayReg = new Dictionary<int, DelayReg>();
		
		public CustomRemoteHost(BaseCore core, byte gameId, string name, Action<int> onClientConnected, Action<int> onClientDisconnected, Action<Exception> onListenError, Action<int, bool, byte, DateTime> onTouch) : base(core, gameId, name, onClientConnected, onClientDisconnected, onListenError) {
			this.onTouch = onTouch;
		}
		
		protected override string transformName(string n) {
			// Appends the separator and game id that CustomRemoteClient.startDiscovery splits on.
			return n + "||=|" + getGameId();
		}
		
		
		public void sendColorForClient(byte clientId, float r, float g, float b) {
			var fr = BitConverter.GetBytes(r);
			var fg = BitConverter.GetBytes(g);
			var fb = BitConverter.GetBytes(b);
			
			// Sends 13 bytes: the command, then three raw 4-byte floats that are not passed
			// through checkEndian.
			base.sendToClient(clientId, new byte[] {
				COMM_COLOR, // COMM_TYPE
				fr[0], fr[1], fr[2], fr[3],
				fg[0], fg[1], fg[2], fg[3],
				fb[0], fb[1], fb[2], fb[3]
			});
		}
		
		public void sendRawData(byte clientId, byte type, byte[] data) {
			if (data == null || data.Length == 0) {
				throw new Exception("data is empty");
			}
			
			// Sent as segments: the command and type byte, a 4-byte length, then the data. The
			// client reads the length before the data.
			var pld = new byte[][] {
				new byte[] {COMM_DATA, type},
				base.checkEndian(BitConverter.GetBytes(data.Length)),
				data
			};
			
			base.sendToClient(clientId, pld);
		}
		
		public void sendStringData(byte clientId, string s) {
			if (s == null || s.Length == 0) {
				throw new Exception("string is empty");
			}
			
			// The prefix is the UTF-8 byte count, not the char count: "é" is one char but two
			// bytes.
			var stringBinary = Encoding.UTF8.GetBytes(s);
			var pld = new byte[][] {
				new byte[] {COMM_STRING},
				base.checkEndian(BitConverter.GetBytes(stringBinary.Length)),
				stringBinary
			};
			
			base.sendToClient(clientId, pld);
		}
		
		protected override void onInternalClientConnected(Socket s, int id) {
			base.onInternalClientConnected(s, id);
			
			// Begins clock sampling; the client echoes reqId along with its own time.
			var reqId = getDelayRegForId(id).startWithReqId();
			base.sendData(s, new byte[] {COMM_ROUND_TRIP, reqId});
		}
		
		protected override void onInternalClientDisconnected(int id) {
			base.onInternalClientDisconnected(id);
			
			delayReg.Remove(id);
		}
		
		private DelayReg getDelayRegForId(int id) {
			DelayReg d;
			if (!delayReg.TryGetValue(id, out d)) {
				d = new DelayReg();
				delayReg[id] = d;
			}
			return d;
		}
		
		
		protected override void readCommand(Socket s, byte[] buf, int id, byte command, DateTime eventTime) {
			switch (command) {
				case COMM_TOUCH_DOWN:
				case COMM_TOUCH_UP: {
					bool isDown = command == COMM_TOUCH_DOWN;
					base.readBytesFromSocket(s, buf, 1);
					var touchId = buf[0];
					var binary = new byte[sizeof(long)];
					base.readBytesFromSocket(s, binary, sizeof(long));
					base.checkEndian(binary);
					var clientTime = BitConverter.ToInt64(binary, 0);
					// The eventTime argument is replaced by the client time shifted by the average
					// offset. Before any usable sample, the host's current time is used instead.
					eventTime = getDelayRegForId(id).getRealTime(DateTime.FromBinary(clientTime));
					ThreadBehaviour.run(delegate {
						onTouch(id, isDown, touchId, eventTime);
					});
				} break;
				case COMM_ROUND_TRIP: {
					base.readBytesFromSocket(s, buf, 1);
					var reqId = buf[0];
					var binary = new byte[sizeof(long)];
					base.readBytesFromSocket(s, binary, sizeof(long));
					base.checkEndian(binary);
					var clientTime = BitConverter.ToInt64(binary, 0);
					
					var reg = getDelayRegForId(id);
					reg.setTicksForId(reqId, clientTime);
					
					// Chains the next sample. startWithReqId returns 0 once five are taken, which
					// ends the exchange.
					reqId = reg.startWithReqId();
					if (reqId > 0) {
						base.sendData(s, new byte[] {COMM_ROUND_TRIP, reqId});
					}
				} break;
			}
		}
	}
}

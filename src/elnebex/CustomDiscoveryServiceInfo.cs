/*
 * Discovery result extended with a game id byte, which CustomRemoteClient parses from the
 * advertised name.
 */
using NativeComm;
using NativeComm.core;
using NativeComm.components.network;

namespace elnebex {
	public class CustomDiscoveryServiceInfo : DiscoveryServiceInfo {
		public readonly byte gameId;
		
		public CustomDiscoveryServiceInfo(bool active, string name, string address, int port, byte gameId) : base(active, name, address, port) {
			this.gameId = gameId;
		}
	}
}

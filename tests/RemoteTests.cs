/*
 * Connects remote clients to a remote host over the loopback interface and checks what each side
 * sees: connection status, touches, colors, raw data, strings, refusals and disconnects. Host
 * wraps a CustomRemoteHost with game id 50 and records its callbacks in lists. Client wraps a
 * CustomRemoteClient and records the same way. A Host must be listening before a Client connects,
 * because connect needs the listener's port, which is read through reflection. Each wait runs
 * engine frames through runUntil until a condition holds, and each result is asserted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using elnebex;
using NativeComm.components;
using NativeComm.components.network;
using NativeComm.remote;
using UnityEngine;
using Xunit;

public class RemoteTests
{
	/// <summary>
	/// Covers public and non-public instance fields; static fields are not matched.
	/// </summary>
	const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

	static object field(object o, Type t, string name)
	{
		// Searches the given type rather than the object's runtime type, because private fields
		// declared on a base class such as BaseComp or RemoteHost are not found through a derived
		// type.
		return t.GetField(name, Any).GetValue(o);
	}

	// A host (game id 50) with what it saw: connected and disconnected client ids and touches.
	class Host : IDisposable
	{
		public readonly List<int> connected = new List<int>(), disconnected = new List<int>();
		public readonly List<(int client, bool down, byte id, DateTime time)> touches = new List<(int, bool, byte, DateTime)>();
		public readonly CustomRemoteHost host;

		public Host(int maxClients)
		{
			// Errors are rethrown, so any host error fails the test.
			host = new CustomRemoteHost(GCore.get(), 50, "HOST", connected.Add, disconnected.Add, e => throw e, (c, d, id, t) => touches.Add((c, d, id, t)));
			// the listener is up once it has asked the Network component to announce its service
			BaseComp net = GCore.get().getNetwork();
			// The count is taken before listening starts, so the wait below sees only the requests
			// that listening adds.
			int requests = (int)field(net, typeof(BaseComp), "requestCount");
			host.startListening(maxClients);
			Assert.True(StandInEngine.runUntil(() => (int)field(net, typeof(BaseComp), "requestCount") > requests));
		}

		public void Dispose()
		{
			host.disconnectAllClients();
			host.stopListening();
		}

		public DiscoveryServiceInfo info()
		{
			// The port is assigned when the listener binds, so it is read from the private
			// listener socket.
			Socket listener = (Socket)field(field(host, typeof(RemoteHost), "man"), typeof(NetworkManager), "listener");
			return new DiscoveryServiceInfo(true, "HOST", "127.0.0.1", ((IPEndPoint)listener.LocalEndPoint).Port);
		}
	}

	// A client with the statuses, colors, data and strings it got.
	class Client
	{
		public readonly List<int> status = new List<int>();
		public readonly List<object> got = new List<object>();
		public readonly CustomRemoteClient client;

		public Client()
		{
			// Colors become Color3 records and raw data a tuple of type, first byte and length, so
			// value equality can compare them against expected values.
			client = new CustomRemoteClient(GCore.get(), (r, g, b) => got.Add(new Color3(r, g, b)), (t, d) => got.Add((t, d[0], d.Length)), got.Add);
		}

		public int connect(Host h)
		{
			int before = status.Count;
			client.connect(h.info(), status.Add, e => throw e);
			Assert.True(StandInEngine.runUntil(() => status.Count > before));
			// Returns the first status reported after this call, not an older one.
			return status[before];
		}
	}

	record Color3(float r, float g, float b);

	[Fact]
	public void aClientConnectsToTheHostSendsTouchesAndGetsColorDataAndStrings()
	{
		using Host h = new Host(4);
		Client c = new Client();
		Assert.Equal(RemoteClient.CONNECTION_OK, c.connect(h));
		Assert.Equal(50, c.client.getGameId());
		Assert.True(StandInEngine.runUntil(() => h.connected.Count == 1));
		int id = h.connected[0];

		// five round trips measure the client's clock against the host's
		IList reg = (IList)field(((IDictionary)field(h.host, typeof(CustomRemoteHost), "delayReg"))[id], typeof(CustomRemoteHost).Assembly.GetType("elnebex.DelayReg"), "data");
		Assert.True(StandInEngine.runUntil(() => reg.Count == 5 && (bool)reg[4].GetType().GetMethod("hasEnd").Invoke(reg[4], null)));
		c.client.sendTouchDownEvent(7);
		c.client.sendTouchUpEvent(7);
		Assert.True(StandInEngine.runUntil(() => h.touches.Count == 2));
		Assert.Equal((id, true, (byte)7), (h.touches[0].client, h.touches[0].down, h.touches[0].id));
		Assert.Equal((id, false, (byte)7), (h.touches[1].client, h.touches[1].down, h.touches[1].id));
		// The time of the touch-up must fall within the last five seconds.
		Assert.InRange(h.touches[1].time, DateTime.Now.AddSeconds(-5), DateTime.Now);

		h.host.sendColorForClient((byte)id, 0.25f, 0.5f, 1f);
		h.host.sendRawData((byte)id, 9, new byte[] { 4, 5, 6 });
		h.host.sendStringData((byte)id, "player 2");
		Assert.True(StandInEngine.runUntil(() => c.got.Count == 3));
		Assert.Equal(new object[] { new Color3(0.25f, 0.5f, 1f), ((byte)9, (byte)4, 3), "player 2" }, c.got);
		// Empty raw data and empty strings are refused by throwing.
		Assert.Throws<Exception>(() => h.host.sendRawData((byte)id, 9, new byte[0]));
		Assert.Throws<Exception>(() => h.host.sendStringData((byte)id, ""));
	}

	[Fact]
	public void discoveryListsTheEditorsTestGame()
	{
		List<CustomDiscoveryServiceInfo> found = null;
		CustomRemoteClient c = new CustomRemoteClient(GCore.get(), null, null, null);
		c.startDiscovery(s => found = s, () => throw new Exception("discovery failed"));
		c.stopDiscovery();

		// found is checked without running frames, so the list arrived during startDiscovery or
		// stopDiscovery.
		CustomDiscoveryServiceInfo game = Assert.Single(found);
		Assert.Equal(("TEST GAME", (byte)1, "192.168.0.255", 1337), (game.name, game.gameId, game.address, game.port));
	}

	[Fact]
	public void aClientPastMaxClientsIsRefused()
	{
		using Host h = new Host(0);
		// With a limit of zero, even the first client is refused.
		Assert.Equal(RemoteClient.CONNECTION_TOO_MANY_CLIENTS, new Client().connect(h));
		Assert.Empty(h.connected);
	}

	[Fact]
	public void disconnectClientAndDisconnectEndTheLinkOnBothSides()
	{
		using Host h = new Host(2);
		Client a = new Client(), b = new Client();
		Assert.Equal((RemoteClient.CONNECTION_OK, RemoteClient.CONNECTION_OK), (a.connect(h), b.connect(h)));
		Assert.True(StandInEngine.runUntil(() => h.connected.Count == 2));

		h.host.disconnectClient(h.connected[0]);
		Assert.True(StandInEngine.runUntil(() => a.status.Count == 2 && h.disconnected.Count == 1));
		Assert.Equal(RemoteClient.CONNECTION_DISCONNECTED, a.status[1]);
		Assert.Equal(h.connected[0], h.disconnected[0]);

		b.client.disconnect();
		Assert.True(StandInEngine.runUntil(() => h.disconnected.Count == 2));
		Assert.Equal(h.connected[1], h.disconnected[1]);
	}

	[Fact]
	public void aClientThatStaysSilentIsDroppedAfterThePingTimeout()
	{
		using Host h = new Host(1);
		using TcpClient silent = new TcpClient("127.0.0.1", h.info().port);
		// the handshake alone: version command, protocol version 1; then no pings
		silent.GetStream().Write(new byte[] { 1, 1 });
		// Allows runUntil the longer limit of 20, because the drop comes only after the ping
		// timeout.
		Assert.True(StandInEngine.runUntil(() => h.disconnected.Count == 1, 20));
		Assert.Equal(h.connected, h.disconnected);
	}
}

/*
 * Client side of the protocol: finds hosts through the network's discovery service, connects to
 * one, and runs the read loop for that connection. After the TCP connect, the client sends
 * COMM_VERSION with its protocol version and waits for the host's reply byte, which is either an
 * error code or the host's gameId. inConnect blocks overlapping connects. connector is set only
 * after a successful handshake, so sendToHost and disconnect do nothing before then. Results reach
 * the caller through ThreadBehaviour.run.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using NativeComm.components;
using NativeComm.components.network;
using NativeComm.core;
using NativeComm.util;

namespace NativeComm.remote
{
	public class RemoteClient : RemoteBase
	{
		public const int CONNECTION_OK=1;
		public const int CONNECTION_DISCONNECTED=2;
		public const int CONNECTION_NEEDS_UPDATE=3;
		public const int CONNECTION_TOO_MANY_CLIENTS=4;

		private readonly string type;

		private byte gameId;
		private bool discoveryStarted;
		private Dictionary<string,DiscoveryServiceInfo> services;
		private volatile bool inConnect;
		
		private Network network;
		private volatile Socket connector;

		public RemoteClient(BaseCore core, string type)
		{
			this.type=type;
			network=core.getNetwork();
		}

		public RemoteClient(BaseCore core) : this(core,"n65rem")
		{
		}

		public byte getGameId()
		{
			return gameId;
		}

		public void connect(DiscoveryServiceInfo i, Action<int> connectionStatus,Action<Exception> onError)
		{
			if(inConnect)
			{
				return;
			}
			inConnect=true;
			stopDiscovery();
			// A 5000 ms timeout closes the socket if the connect has not completed by then.
			NetworkManager.connect(IPAddress.Parse(i.address),i.port,5000,(s)=>{
				onClientConnected(s,connectionStatus,onError);
			},(ex)=>{
				ThreadBehaviour.run(()=>{
					inConnect=false;
					onError(ex);
				});
			});
		}

		public void disconnect()
		{
			Socket s=connector;
			if(s==null)
			{
				return;
			}
			connector=null;
			try
			{
				sendData(s,new byte[]{COMM_BYE});
				s.Shutdown(SocketShutdown.Both);
			}
			catch(Exception)
			{
			}
			s.Close();
			// Resetting inConnect allows a new connect call.
			inConnect=false;
		}

		protected void sendToHost(byte[] b)
		{
			Socket s=connector;
			if(s==null)
			{
				return;
			}
			try
			{
				sendData(s,b);
			}
			catch(Exception)
			{
			}
		}

		private void onClientConnected(Socket s,Action<int> connectionStatus, Action<Exception> onError)
		{
			s.NoDelay=true;
			s.SendTimeout=1000;

			try
			{
				sendData(s,new byte[]{COMM_VERSION,PROTOCOL_VERSION});
			}
			catch(Exception ex)
			{
				s.Close();
				ThreadBehaviour.run(()=>{
					inConnect=false;
					onError(ex);
				});
				return;
			}

			// beginRead blocks until the connection ends; it runs on NetworkManager's connect
			// task, whose using disposes the socket afterward.
			beginRead(s,connectionStatus,onError);
		}

		private void beginRead(Socket s,Action<int> connectionStatus, Action<Exception> onError)
		{
			byte[] buf=new byte[256];
			DTHolder lastRead=new DTHolder();
			
			// Watchdog: if nothing has been read for PING_TIMEOUT ms it closes the socket, which
			// makes the blocked read throw and ends the loop.
			startPingListener(s,lastRead,PING_TIMEOUT,(socket,currentDT)=>{
				socket.Close();
				return false;
			});

			// Heartbeat: its own DTHolder is reset on each send, so a COMM_PING goes out every
			// 5000 ms; the host echoes it, which refreshes lastRead.
			startPingListener(s,new DTHolder(),5000,(socket,currentDT)=>{
				currentDT.d=DateTime.Now;
				sendData(s,new byte[]{COMM_PING});
				return true;
			});

			try
			{
				while(true)
				{
					readBytesFromSocket(s,buf,1);
					lastRead.d=DateTime.Now;
					byte command=buf[0];
					if(command==COMM_PING)
					{
						//pong
						continue;
					}
					if(command==COMM_BYE)
					{
						s.Close();
						throw new Exception("DISCONNECT");
					}
					if(command==COMM_VERSION)
					{
						readBytesFromSocket(s,buf,1);
						// Clearing onError marks the handshake as answered, so later failures are
						// reported as CONNECTION_DISCONNECTED instead of through onError.
						onError=null;
						byte result=buf[0];
						if(result==ERROR || result==ERROR_CLIENTS)
						{
							bool hasMaxClients=result==ERROR_CLIENTS;
							ThreadBehaviour.run(()=>{
								inConnect=false;
								connectionStatus(hasMaxClients?CONNECTION_TOO_MANY_CLIENTS:CONNECTION_NEEDS_UPDATE);
							});
							// A rejection ends the read loop, and inConnect is reset so another
							// connect can be tried.
							return;
						}
						connector=s;
						gameId=result;
						ThreadBehaviour.run(()=>{
							connectionStatus(CONNECTION_OK);
						});
						continue;
					}
					// Any other command goes to readCommand, which must consume that command's
					// payload so the next byte read is again a command.
					readCommand(s,command,buf);
				}
			}
			catch(Exception ex)
			{
				inConnect=false;
				if(onError!=null)
				{
					ThreadBehaviour.run(()=>{
						onError(ex);
					});
				}
				else if(connector!=null)
				{
					connector=null;
					ThreadBehaviour.run(()=>{
						connectionStatus(CONNECTION_DISCONNECTED);
					});
				}
			}
		}

		protected virtual void readCommand(Socket s,byte command,byte[] buf)
		{

		}

		public void startDiscovery(Action<List<DiscoveryServiceInfo>> onDiscoveredServices, Action onError)
		{
			if(discoveryStarted)
			{
				return;
			}
			discoveryStarted=true;
			services=new Dictionary<string, DiscoveryServiceInfo>();
			network.startDiscovery("_"+type+"._tcp.",(state)=>{
				if(!state)
				{
					stopDiscovery();
					onError();
				}
			},(service)=>{
				onDiscoveredService(service,onDiscoveredServices);
			});
		}

		private string getServiceUniqueName(DiscoveryServiceInfo service)
		{
			return service.address+"_"+service.port;
		}

		private void onDiscoveredService(DiscoveryServiceInfo service,Action<List<DiscoveryServiceInfo>> onDiscoveredServices)
		{
			// A null service resets the known list.
			if(service==null)
			{
				services=new Dictionary<string, DiscoveryServiceInfo>();
			}
			else
			{
				// Services are keyed by address and port, so a repeated announcement replaces its
				// entry and an inactive one removes it. Every change reports the full current
				// list.
				string id=getServiceUniqueName(service);
				if(service.active)
				{
					services[id]=service;
				}
				else
				{
					services.Remove(id);
				}
			}
			List<DiscoveryServiceInfo> s=new List<DiscoveryServiceInfo>(services.Count);
			s.AddRange(services.Values);
			onDiscoveredServices(s);
		}

		public void stopDiscovery()
		{
			if(!discoveryStarted)
			{
				return;
			}
			discoveryStarted=false;
			network.stopDiscovery();
		}

	}
}

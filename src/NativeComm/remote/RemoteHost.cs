/*
 * Host side: listens on an OS-chosen port, advertises it through the network's discovery service,
 * and serves each client on its own accept task. A client must first send COMM_VERSION with a
 * version at least PROTOCOL_VERSION. The host replies with its version and either gameId or an
 * error byte, then stores the socket in clients under the next clientId, guarded by the
 * reader-writer lock. Listening stops when the count reaches maxClients and resumes when a client
 * leaves.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NativeComm.components;
using NativeComm.core;
using NativeComm.util;

namespace NativeComm.remote
{
	public class RemoteHost : RemoteBase
	{
		private readonly string type;
		private readonly string name;

		private int maxClients;
		/// <summary>
		/// isListening is the caller's request; listenEnabled tracks whether the socket and
		/// discovery service are actually up, and it can be off while isListening is true because
		/// maxClients was reached.
		/// </summary>
		private bool isListening;
		private bool listenEnabled;
		private NetworkManager man;
		private Network network;
		private Action<Exception> onListenError;
		private Action<int> onClientConnected;
		private Action<int> onClientDisconnected;

		private readonly byte gameId;
		/// <summary>
		/// clientId only increases, so ids are not reused within one host; it changes only under
		/// the write lock.
		/// </summary>
		private volatile int clientId;
		private Dictionary<int,Socket> clients;
		private ReaderWriterLockSlim lo=new ReaderWriterLockSlim();

		public RemoteHost(BaseCore core,byte gameId,string type,string name,Action<int> onClientConnected, Action<int> onClientDisconnected, Action<Exception> onListenError)
		{
			this.gameId=gameId;
			this.type=type;
			this.name=name;
			// Values below 50 are rejected, so the reply byte can never equal ERROR or
			// ERROR_CLIENTS, which the client treats as failures.
			if(gameId<50)
			{
				throw new Exception("gameId value must be 50 or above");
			}
			this.onListenError=onListenError;
			this.onClientConnected=onClientConnected;
			this.onClientDisconnected=onClientDisconnected;
			man=new NetworkManager();
			network=core.getNetwork();
			clients=new Dictionary<int,Socket>();
		}

		public RemoteHost(BaseCore core,byte gameId,string name,Action<int> onClientConnected, Action<int> onClientDisconnected, Action<Exception> onListenError) : this(core,gameId,"n65rem",name,onClientConnected,onClientDisconnected,onListenError)
		{
		}

		public void startListening(int maxClients)
		{
			if(isListening)
			{
				return;
			}
			isListening=true;
			this.maxClients=maxClients;
			enableListen();
		}

		public void stopListening()
		{
			if(!isListening)
			{
				return;
			}
			isListening=false;
			disableListen();
		}

		protected byte getGameId()
		{
			return gameId;
		}

		protected virtual string transformName(string n)
		{
			return n;
		}

		private void enableListen()
		{
			if(!isListening)
			{
				return;
			}
			if(listenEnabled)
			{
				return;
			}
			listenEnabled=true;
			// Port 0 lets the OS pick a free port; the bound port is read from the listener and
			// published through startService.
			man.startListen(0,(listener)=>{
				IPEndPoint ip=(IPEndPoint)listener.LocalEndPoint;
				int port=ip.Port;
				ThreadBehaviour.run(()=>{
					network.startService("_"+type+"._tcp.",port,transformName(name),gameId,(success)=>{
						if(!success)
						{
							disableListen();
							onListenError(new Exception("Could not start discovery service"));
						}
					});
				});
			},(s)=>{
				clientConnected(s);
			},(ex)=>{
				ThreadBehaviour.run(()=>{
					disableListen();
					onListenError(ex);
				});
			});
		}

		private void disableListen()
		{
			if(!listenEnabled)
			{
				return;
			}
			listenEnabled=false;
			network.stopService();
			man.stopListen();
		}

		private void sendToAll(byte[] b)
		{
			lo.EnterReadLock();
			foreach(Socket s in clients.Values)
			{
				try
				{
					sendData(s,b);
				}
				catch(Exception)
				{
				}
			}
			lo.ExitReadLock();
		}

		protected void sendToClient(int id, byte[] b)
		{
			Socket s=getSocketForClient(id);
			if(s!=null)
			{
				try
				{
					sendData(s,b);
				}
				catch(Exception)
				{
				}
			}
		}

		protected void sendToClient(int id, byte[][] b)
		{
			Socket s=getSocketForClient(id);
			if(s!=null)
			{
				try
				{
					sendData(s,b);
				}
				catch(Exception)
				{
				}
			}
		}

		private Socket getSocketForClient(int id)
		{
			lo.EnterReadLock();
			Socket s;
			clients.TryGetValue(id,out s);
			lo.ExitReadLock();
			return s;
		}

		public void disconnectClient(int id)
		{
			Socket s=getSocketForClient(id);
			if(s!=null)
			{
				try
				{
					sendData(s,new byte[]{COMM_BYE});
					s.Shutdown(SocketShutdown.Both);
				}
				catch(Exception)
				{
				}
				s.Close();
			}
		}

		public void disconnectAllClients()
		{
			lo.EnterReadLock();
			foreach(Socket s in clients.Values)
			{
				try
				{
					sendData(s,new byte[]{COMM_BYE});
					s.Shutdown(SocketShutdown.Both);
				}
				catch(Exception)
				{
				}
				s.Close();
			}
			lo.ExitReadLock();
		}

		private void clientConnected(Socket s)
		{
			s.NoDelay=true;
			s.SendTimeout=1000;

			byte[] buf=new byte[256];
			bool clientOk=false;
			int currentId=0;
			DTHolder lastRead=new DTHolder();

			startPingListener(s,lastRead,PING_TIMEOUT,(socket,currentDT)=>{
				socket.Close();
				return false;
			});
			
			try
			{
				while(true)
				{
					readBytesFromSocket(s,buf,1);
					lastRead.d=DateTime.Now;
					byte command=buf[0];
					if(command==COMM_VERSION)
					{
						readBytesFromSocket(s,buf,1);
						// Any version at or above PROTOCOL_VERSION is accepted; the reply's first
						// byte is always the host's PROTOCOL_VERSION.
						bool ok=buf[0]>=PROTOCOL_VERSION;
						buf[0]=PROTOCOL_VERSION;
						if(ok)
						{
							bool hasMaxClients=false;

							lo.EnterWriteLock();
							try
							{
								// Example: with maxClients 2 and two stored clients, a third gets
								// ERROR_CLIENTS and its socket is shut down.
								if(clients.Count>=maxClients)
								{
									buf[1]=ERROR_CLIENTS;
									sendData(s,buf,2);
									s.Shutdown(SocketShutdown.Both);
									return;
								}
								clientId++;
								currentId=clientId;
								buf[1]=gameId;
								sendData(s,buf,2);
								clients[currentId]=s;
								// True after the client that fills the last slot, which turns
								// listening and advertising off.
								hasMaxClients=clients.Count>=maxClients;
							}
							finally
							{
								lo.ExitWriteLock();
							}

							clientOk=true;
							onInternalClientConnected(s,currentId);
							ThreadBehaviour.run(()=>{
								if(hasMaxClients)
								{
									disableListen();
								}
								onClientConnected(currentId);
							});
						}
						else
						{
							buf[1]=ERROR;
							sendData(s,buf,2);
							s.Shutdown(SocketShutdown.Both);
							return;
						}
						continue;
					}
					if(command==COMM_PING)
					{
						// Pings are echoed, which refreshes the client's read timestamp.
						sendData(s,new byte[]{COMM_PING});
						continue;
					}
					if(command==COMM_BYE)
					{
						s.Close();
						throw new Exception("DISCONNECT");
					}
					// Before a successful handshake, any other command leaves the loop and raises
					// the protocol error.
					if(!clientOk)
					{
						break;
					}
					readCommand(s,buf,currentId,command,DateTime.Now);
				}
				throw new Exception("PROTOCOL ERROR. No handshake");
			}
			catch(Exception)
			{
				// Only clients that completed the handshake are removed and reported; the accept
				// task's using disposes every socket.
				if(clientOk)
				{
					lo.EnterWriteLock();
					clients.Remove(currentId);
					// Once the count drops below maxClients, listening resumes; enableListen does
					// nothing unless startListening is in effect and listening is off.
					bool hasMaxClients=clients.Count>=maxClients;
					onInternalClientDisconnected(currentId);
					lo.ExitWriteLock();
					ThreadBehaviour.run(()=>{
						if(!hasMaxClients)
						{
							enableListen();
						}
						onClientDisconnected(currentId);
					});
				}
			}
		}

		protected virtual void onInternalClientConnected(Socket s,int id)
		{
		}

		protected virtual void onInternalClientDisconnected(int id)
		{
		}

		/// <summary>
		/// Must read the command's whole payload from s, because the loop reads the next byte as a
		/// command.
		/// </summary>
		protected virtual void readCommand(Socket s,byte[] buf,int id, byte command,DateTime eventTime)
		{

		}

	}
}

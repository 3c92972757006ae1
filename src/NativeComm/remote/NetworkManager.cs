/*
 * Opens TCP connections and runs a TCP accept loop on background tasks, reporting results through
 * callbacks. The static connect runs the blocking connect on one task while a second task waits
 * timeout milliseconds and closes the socket if it has not connected by then. An instance holds at
 * most one listener socket in the volatile listener field: startListen sets it, stopListen clears
 * and closes it, which ends the accept loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using WSA.util;

namespace NativeComm.remote
{
	public class NetworkManager
	{
		private volatile Socket listener;

		public static void connect(IPAddress ipAddress, int port, int timeout, Action<Socket> onClientConnected, Action<Exception> onError)
		{
			IPEndPoint remoteEndPoint=new IPEndPoint(ipAddress,port);
			Socket s=new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// Shared by both tasks: startConnection sets it once Connect returns, and the timeout
			// task reads it.
			bool connected=false;
			BGTask.Run(() => {
				// The using disposes the socket when startConnection returns, so onClientConnected
				// must finish its work with the socket before returning.
				using(s)
				{
					startConnection(s,remoteEndPoint,onClientConnected,onError,out connected);
				}
			});
			BGTask.Run(() => {
				BGTask.ThreadSleep(timeout,() => {
					if(!connected)
					{
						s.Close();
					}
				});
			});
		}

		public void startListen(int port, Action<Socket> onConnected, Action<Socket> onNewClient, Action<Exception> onError)
		{
			// Only one listener per instance; stopListen must run before listening again.
			if(listener!=null)
			{
				throw new Exception("Listener socket already initialized");
			}
			IPEndPoint localEndPoint=new IPEndPoint(IPAddress.Any,port);
			Socket s=new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			listener=s;
			//attach port
			BGTask.Run(() => {
				using(s)
				{
					startListen(s,localEndPoint,onConnected,onNewClient,onError);
				}
			});
		}

		public void stopListen()
		{
			Socket s=listener;
			if(s==null)
			{
				return;
			}
			listener=null;
			s.Close();
		}

		static void startConnection(Socket s,IPEndPoint remoteEndPoint,Action<Socket> onClientConnected,Action<Exception> onError,out bool connected)
		{
			try
			{
				s.Connect(remoteEndPoint);
			}
			catch(Exception ex)
			{
				onError(ex);
				connected=false;
				return;
			}
			connected=true;
			onClientConnected(s);
		}

		void startListen(Socket lsn,IPEndPoint localEndPoint,Action<Socket> onConnected,Action<Socket> onNewClient,Action<Exception> onError)
		{
			try
			{
                lsn.Bind(localEndPoint);
                lsn.Listen(1000);
                onConnected(lsn);
				while(true)
				{
					Socket client=lsn.Accept();
					BGTask.Run(()=> {
						// Each accepted client gets its own task, and its socket is disposed once
						// onNewClient returns.
						using(client)
						{
							onNewClient(client);
						}
					});
				}
			}
			catch(Exception ex)
			{
				// A null listener means stopListen closed the socket, so the resulting Accept
				// exception is not reported.
				if(listener!=null)
				{
					listener=null;
					onError(ex);
				}
			}
		}

	}
}

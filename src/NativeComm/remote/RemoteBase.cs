/*
 * Shared socket plumbing for the host and client sides of a byte-command protocol. Sends loop
 * until every byte is written and lock on the socket so concurrent senders cannot interleave
 * messages. Reads loop until the requested count arrives. startPingListener runs a watchdog that
 * waits until timeout milliseconds have passed since the time in a DTHolder, then calls onCB, and
 * it keeps going while onCB returns true.
 */
using System;
using System.IO;
using System.Net.Sockets;
using WSA.util;

namespace NativeComm.remote
{
	/// <summary>
	/// Mutable timestamp box shared between a read loop, which updates d, and a watchdog that reads
	/// it.
	/// </summary>
	public class DTHolder
	{
		public DateTime d=DateTime.Now;
	}
	public abstract class RemoteBase
	{
		protected const byte COMM_VERSION=1;
		protected const byte COMM_PING=2;
		protected const byte COMM_BYE=3;
		protected const byte COMM_BASE=30;
		protected const byte PROTOCOL_VERSION=1;
		protected const byte ERROR=0;
		protected const byte ERROR_CLIENTS=1;
		protected const int PING_TIMEOUT=10000;

		private static void sendDataInternal(Socket s,byte[] data,int len)
		{
			// A disconnected socket drops the data without throwing.
			if(!s.Connected)
			{
				return;
			}
			int leftToSend=len;
			do
			{
				int sent=s.Send(data,len-leftToSend,leftToSend,SocketFlags.None);
				leftToSend-=sent;
			}
			while(leftToSend>0);
		}

		protected static void sendData(Socket s,byte[] data,int len)
		{
			lock(s)
			{
				sendDataInternal(s,data,len);
			}
		}

		/// <summary>
		/// Holding the lock across all arrays keeps them contiguous on the wire.
		/// </summary>
		protected static void sendData(Socket s,byte[][] data)
		{
			lock(s)
			{
				foreach(byte[] d in data)
				{
					sendDataInternal(s,d,d.Length);
				}
			}
		}

		protected void sendData(Socket s,byte[] data)
		{
			sendData(s,data,data.Length);
		}

		protected void readBytesFromSocket(Socket s,byte[] buf,int bytesToRead)
		{
			int leftToRead=bytesToRead;
			do
			{
				int r=s.Receive(buf,bytesToRead-leftToRead,leftToRead,SocketFlags.None);
				if(r<=0)
				{
					// A zero-byte receive means the peer closed, so it is turned into an exception
					// that ends the caller's read loop.
					throw new IOException("Connection closed");
				}
				leftToRead-=r;
			}
			while(leftToRead>0);
		}

		protected void startPingListener(Socket s,DTHolder dt,int timeout,Func<Socket,DTHolder,bool> onCB)
		{
			BGTask.Run(()=>{
				// The blocking variant loops in place; otherwise each sleep schedules the next
				// check as its callback.
				if(BGTask.isSleepBlocking())
				{
					startPingThreadBlock(s,dt,timeout,onCB);
				}
				else
				{
					startPingThreadNonBlock(s,dt,timeout,onCB);
				}
			});
		}

		private void startPingThreadBlock(Socket s,DTHolder dt,int timeout,Func<Socket,DTHolder,bool> onCB)
		{
			while(s.Connected)
			{
				int sleepTime;
				if(!engageSleeping(s,dt,out sleepTime,timeout,onCB))
				{
					break;
				}
				BGTask.ThreadSleep(sleepTime,null);
			}
		}

		private void startPingThreadNonBlock(Socket s,DTHolder dt,int timeout,Func<Socket,DTHolder,bool> onCB)
		{
			int sleepTime;
			if(s.Connected && engageSleeping(s,dt,out sleepTime,timeout,onCB))
			{
				BGTask.ThreadSleep(sleepTime,()=>{
					startPingThreadNonBlock(s,dt,timeout,onCB);
				});
			}
		}

		private bool engageSleeping(Socket s,DTHolder lastDT,out int sleepTime,int timeout,Func<Socket,DTHolder,bool> onCB)
		{
			// Example: with timeout 10000 and last activity 3000 ms ago, sleepTime is 7000 and no
			// callback runs; at 10500 ms ago it is -500, so onCB runs and the next wait is a full
			// timeout.
			int diff=(int)(DateTime.Now-lastDT.d).TotalMilliseconds;
			sleepTime=timeout-diff;
			if(sleepTime>0)
			{
				return true;
			}
			sleepTime=timeout;
			return onCB(s,lastDT);
		}

		protected byte[] checkEndian(byte[] b)
		{
			// Reverses the array in place on little-endian machines, giving big-endian network
			// order.
			if(BitConverter.IsLittleEndian)
			{
				Array.Reverse(b);
			}
			return b;
		}
	}
}

/*
 * Runs actions on new background threads and reads or writes one length-prefixed string per file,
 * reporting results through callbacks called on the caller's thread. Saves first write a sibling
 * temp file, then move it into place, with File.Replace when reflection finds that overload, or
 * else by delete-then-move.
 */
using System;
using System.IO;
using System.Threading;
using System.Reflection;

namespace WSA.util
{
	public class BGTask
	{
		public static void Run(Action a)
		{
			// Each call starts its own thread; doWork casts the thread's state object back to the
			// Action and runs it.
			new Thread(doWork).Start(a);
		}

		public static void ThreadSleep(int milliseconds, Action act)
		{
			Thread.Sleep(milliseconds);

			if (act != null) act();
		}

		public static bool isSleepBlocking()
		{
			return true;
		}

		private static void doWork(System.Object o)
		{
			((Action)o)();
		}

		public static bool isStorageAsync()
		{
			return false;
		}

		public static void readStorage(string path, bool isLegacyRW, string name, Action<string> cb)
		{
			try
			{
				using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
			    {
			        using (BinaryReader b = new BinaryReader(fs))
			        {
			        	// ReadString expects the length prefix that BinaryWriter.Write(string) in
			        	// saveStorage writes.
			        	string data = b.ReadString();
			            cb(data);
			        }
			    }
			}
			catch (Exception)
			{
				// A missing file, a bad format or any other read error all report null.
				cb(null);
			}   
		}

		/// <summary>
		/// Caches the reflective lookup of File.Replace so that it runs only once, on the first
		/// save.
		/// </summary>
		static bool replaceChecked = false;
		static MethodInfo replaceMethod = null;

		public static void saveStorage(string path, string sData, bool isLegacyRW, string name, Action<bool> cb)
		{
			if (!replaceChecked)
			{
				replaceChecked = true;
				replaceMethod = typeof(File).GetMethod("Replace", new Type[] {typeof(string), typeof(string), typeof(string), typeof(bool)});
			}

			if (replaceMethod != null)
			{
				// File.Replace needs the destination to exist, so an empty file is created before
				// the first save to a new path.
				if (!File.Exists(path))
				{
					using (File.Create(path))
					{
					}
				}
			}

			// Example: a path of "save.dat" is first written to "save.dat_tm".
			string tempFileName = path + "_tm";

			if (replaceMethod != null)
			{
		        try
		        {
		            using (FileStream fs = new FileStream(tempFileName, FileMode.Create, FileAccess.Write, FileShare.None))
		            {
		                using (BinaryWriter b = new BinaryWriter(fs))
		                {
		                    b.Write(sData);
		                    b.Flush();
		                }
		            }

		            // Replaces path with the temp file, keeping no backup (null) and ignoring
		            // metadata errors (true).
		            replaceMethod.Invoke(null, new System.Object[] {tempFileName, path, null, true});
		            cb(true);
		        }
		        catch (Exception)
		        {
		        	cb(false);
		        }
	    	}
	    	else
	    	{
		        try
		        {
		            using (FileStream fs = new FileStream(tempFileName, FileMode.Create, FileAccess.Write, FileShare.None))
		            {
		                using (BinaryWriter b = new BinaryWriter(fs))
		                {
		                    b.Write(sData);
		                    b.Flush();
		                }
		            }

		            // File.Move fails if the target exists, so the old file is deleted first; if
		            // the move then fails, the data is left only in the temp file and false is
		            // reported.
		            if (File.Exists(path))
		            	File.Delete(path);

		            File.Move(tempFileName, path);

		            cb(true);
		        }
		        catch (Exception)
		        {
		        	cb(false);
		        }
	    	}
		}
	}
}

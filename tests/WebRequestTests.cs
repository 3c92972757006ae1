/*
 * Checks GCore.wwwRequest and Achievement.loadImage against file URLs and a loopback HTTP server.
 * request starts a call, runs engine frames until its callback fires, and returns the bytes or the
 * error. echoServer replies to each HTTP request with a summary of what it received, so the tests
 * can see which method, headers and body were sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using elnebex;
using NativeComm;
using NativeComm.components.gamelib;
using UnityEngine;
using Xunit;

public class WebRequestTests
{
	// Runs frames until the callback that start hands on is called; answers its bytes and error.
	static (byte[] bytes, string error) request(Action<Action<byte[], string>> start)
	{
		bool done = false;
		byte[] bytes = null;
		string error = null;
		start((b, e) => { bytes = b; error = e; done = true; });
		Assert.True(StandInEngine.runUntil(() => done));
		// Exactly one of bytes and error must be set.
		Assert.True((bytes == null) != (error == null));
		return (bytes, error);
	}

	[Fact]
	public void wwwRequestAndLoadImageHandOnTheBytesOfAFileUrl()
	{
		string file = Path.GetTempFileName();
		File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
		string url = new Uri(file).AbsoluteUri;

		Assert.Equal(new byte[] { 1, 2, 3 }, request(cb => GCore.get().wwwRequest(url, null, null, cb)).bytes);
		// The "m" entry carries the file URL that loadImage fetches once the achievement has been
		// given the NComm instance.
		Achievement a = new Achievement(new Dictionary<string, object> { { "i", "id1" }, { "p", 100 }, { "m", url } });
		a.setNComm(NComm.getInstance());
		byte[] image = null;
		a.loadImage(b => image = b);
		Assert.True(StandInEngine.runUntil(() => image != null));
		Assert.Equal(new byte[] { 1, 2, 3 }, image);
	}

	[Fact]
	public void aMissingFileGivesTheErrorText()
	{
		string url = new Uri(Path.Combine(Path.GetTempPath(), "nothing-here-" + Guid.NewGuid())).AbsoluteUri;
		// The error text includes the missing file's name.
		Assert.Contains("nothing-here", request(cb => GCore.get().wwwRequest(url, null, null, cb)).error);
	}

	// Answers each request on 127.0.0.1 with its method, Content-Type, X-Key and body.
	static TcpListener echoServer()
	{
		// Port 0 lets the system pick a free port, which the test reads back from LocalEndpoint.
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		Task.Run(() => {
			while (true)
			{
				using (TcpClient c = l.AcceptTcpClient())
				{
					StreamReader r = new StreamReader(c.GetStream());
					string first = r.ReadLine();
					Dictionary<string, string> h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					// Headers run up to the blank line; each key is the text before the first
					// colon, and lookups ignore case.
					for (string line; (line = r.ReadLine()) != "";)
					{
						h[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
					}
					char[] body = new char[h.ContainsKey("Content-Length") ? int.Parse(h["Content-Length"]) : 0];
					r.ReadBlock(body, 0, body.Length);
					// A missing header becomes empty text, so a GET without a body and without
					// Content-Type yields "GET||k|".
					byte[] a = Encoding.UTF8.GetBytes(first.Split(' ')[0] + "|" + h.GetValueOrDefault("Content-Type") + "|" + h.GetValueOrDefault("X-Key") + "|" + new string(body));
					c.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + a.Length + "\r\nConnection: close\r\n\r\n"));
					c.GetStream().Write(a);
				}
			}
		});
		return l;
	}

	[Fact]
	public void httpRequestsPostFormsAndBodiesWithTheirHeaders()
	{
		TcpListener server = echoServer();
		string url = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/";
		WWWForm form = new WWWForm();
		form.AddField("a", 1);
		form.AddField("b", "x y");
		Dictionary<string, string> headers = new Dictionary<string, string> { { "X-Key", "k" }, { "Content-Type", "text/plain" } };
		try
		{
			// Form fields are URL-encoded with the space as "+", and the form's own content type
			// is sent without X-Key.
			Assert.Equal("POST|application/x-www-form-urlencoded||a=1&b=x+y", Encoding.UTF8.GetString(request(cb => GCore.get().wwwRequest(url, form, cb)).bytes));
			// With raw bytes, the given headers are sent, Content-Type included.
			Assert.Equal("POST|text/plain|k|raw", Encoding.UTF8.GetString(request(cb => GCore.get().wwwRequest(url, Encoding.UTF8.GetBytes("raw"), headers, cb)).bytes));
			Assert.Equal("GET||k|", Encoding.UTF8.GetString(request(cb => GCore.get().wwwRequest(url, null, new Dictionary<string, string> { { "X-Key", "k" } }, cb)).bytes));
		}
		finally
		{
			server.Stop();
		}
	}
}

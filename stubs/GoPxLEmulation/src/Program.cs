// Stand-in for the emulation engine (GoPxLEmulation.exe) that EmulationControl starts for each emulated
// support file. It takes the arguments GetCodedInstanceAppArguments writes, pushes its status on
// "GoPxLEmulatorPipe-<appid>" as InstanceCommunication.ListenThread reads it, answers GetStatus and Stop on
// "GoPxLEmulationPipe-<appid>" as InstanceCommunication.ReadServer expects, and serves on 127.0.0.1:<webport>
// a plain page naming the instance it emulates and the "internalLog" page with its own log.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GoPxLNETCommon.Model;

namespace GoPxLEmulation
{
  internal static class Program
  {
    private static readonly List<string> Log = new List<string>();
    private static Dictionary<string, string> _args;
    private static volatile ServiceStatus _status = ServiceStatus.Starting;

    private static int Main(string[] args)
    {
      // "--name=value"; '?' stands for a space inside a value.
      _args = args.Select(a => a.Split(new[] { '=' }, 2))
        .ToDictionary(p => p[0].TrimStart('-'), p => p.Length > 1 ? p[1].Replace('?', ' ') : "");
      if (!_args.ContainsKey("appid") || !int.TryParse(Arg("webport"), out var webPort))
      {
        Console.Error.WriteLine("Usage: GoPxLEmulation --appid=<id> --root=<folder> --webport=<port> --baseport=<port> --apptype=<type> [--debug=true]");
        return 1;
      }
      Write($"Emulating {Arg("appid")} ({Arg("apptype")}) from {Arg("root")}, web port {webPort}, base port {Arg("baseport")}.");

      new Thread(ServeRequests) { IsBackground = true }.Start();
      TcpListener web;
      try
      {
        web = new TcpListener(IPAddress.Loopback, webPort);
        web.Start();
        _status = ServiceStatus.Running;
      }
      catch (SocketException e)
      {
        Write("Web server failed: " + e.Message);
        _status = ServiceStatus.Error;
        PushStatus();
        return 2;
      }
      PushStatus();
      while (true)
      {
        var client = web.AcceptTcpClient();
        ThreadPool.QueueUserWorkItem(_ => ServePage(client));
      }
    }

    private static string Arg(string name) => _args.TryGetValue(name, out var v) ? v : "";

    private static void Write(string line)
    {
      line = DateTime.Now.ToString("HH:mm:ss.fff ") + line;
      lock (Log) Log.Add(line);
      Console.WriteLine(line);
    }

    /// <summary>"SetStatus:&lt;n&gt;", a terminator character and a newline, UTF-16, one connection per push.</summary>
    private static void PushStatus()
    {
      try
      {
        using (var pipe = new NamedPipeClientStream(".", "GoPxLEmulatorPipe-" + Arg("appid"), PipeDirection.InOut))
        {
          pipe.Connect(5000);
          var data = Encoding.Unicode.GetBytes($"SetStatus:{(int)_status}\0\n");
          pipe.Write(data, 0, data.Length);
          pipe.Flush();
        }
        Write($"Pushed status {_status}.");
      }
      catch (Exception e)
      {
        Write("Status push failed: " + e.Message);
      }
    }

    /// <summary>Requests come as UTF-16 "&lt;request&gt;\0" messages; each reply ends with a terminator character.</summary>
    private static void ServeRequests()
    {
      try
      {
        using (var server = new NamedPipeServerStream("GoPxLEmulationPipe-" + Arg("appid"), PipeDirection.InOut, 1,
                 PipeTransmissionMode.Message))
        {
          while (true)
          {
            server.WaitForConnection();
            var buffer = new byte[2048];
            var read = 0;
            do read += server.Read(buffer, read, buffer.Length - read);
            while (!server.IsMessageComplete && read < buffer.Length);
            var request = Encoding.Unicode.GetString(buffer, 0, read).TrimEnd('\0');
            var stop = request == "Stop";
            var reply = stop ? "Stop:Ok" : request == "GetStatus" ? $"Status:{(int)_status}" : "";
            Write($"Request {request}, reply {reply}.");
            var data = Encoding.Unicode.GetBytes(reply + "\0");
            server.Write(data, 0, data.Length);
            server.Flush();
            server.WaitForPipeDrain();
            server.Disconnect();
            if (stop) Environment.Exit(0);
          }
        }
      }
      catch (Exception e)
      {
        Write("Request pipe failed: " + e.Message);
      }
    }

    private static void ServePage(TcpClient client)
    {
      using (client)
      using (var stream = client.GetStream())
      {
        try
        {
          var reader = new StreamReader(stream, Encoding.ASCII);
          var path = (reader.ReadLine() ?? "").Split(' ').Skip(1).FirstOrDefault() ?? "/";
          while (!string.IsNullOrEmpty(reader.ReadLine())) { }
          string body;
          var code = "200 OK";
          if (path == "/")
            body = $"<h1>{Html(Arg("appid"))}</h1><p>App type: {Html(Arg("apptype"))}</p><p>Status: {_status}</p>" +
                   $"<p>Root: {Html(Arg("root"))}</p><p><a href=\"/internalLog\">Internal log</a></p>";
          else if (path.TrimEnd('/') == "/internalLog")
            lock (Log) body = "<h1>Internal log</h1><pre>" + Html(string.Join("\n", Log)) + "</pre>";
          else
          {
            code = "404 Not Found";
            body = "<h1>Not found</h1>";
          }
          var content = Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><head><title>{Html(Arg("appid"))}</title></head><body>{body}</body></html>");
          var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {code}\r\nContent-Type: text/html; charset=utf-8\r\n" +
                                             $"Content-Length: {content.Length}\r\nConnection: close\r\n\r\n");
          stream.Write(head, 0, head.Length);
          stream.Write(content, 0, content.Length);
          Write($"Served {path} ({code}).");
        }
        catch (IOException) { }
      }
    }

    private static string Html(string s) => WebUtility.HtmlEncode(s);
  }
}

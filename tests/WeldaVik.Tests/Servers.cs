using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using DraneTor;
using Xunit;

namespace WeldaVik.Tests
{
  // A program run as a user runs it, with its console output collected line by line.
  public sealed class Running : IDisposable
  {
    public readonly Process
      Process;
    readonly List<string>
      lines = new List<string>();

    public Running(string file, string arguments, string dir)
    {
      ProcessStartInfo
        info = new ProcessStartInfo(file, arguments);
      info.WorkingDirectory = dir;
      info.UseShellExecute = false;
      info.RedirectStandardInput = true;
      info.RedirectStandardOutput = true;
      Process = new Process { StartInfo = info };
      // Data is null once output ends; PulseAll wakes WaitFor to look again.
      Process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
      Process.Start();
      Process.BeginOutputReadLine();
    }

    // Waits for a line that contains text, and returns it.
    public string WaitFor(string text)
    {
      DateTime
        end = DateTime.Now.AddSeconds(60);
      lock (lines)
      {
        while (true)
        {
          // All lines collected so far are searched, so a line printed before the call also
          // counts, and the same line matches every later call.
          string
            line = lines.FirstOrDefault(l => l.Contains(text));
          if (line != null)
            return line;
          // After 60 seconds the test fails and shows every line seen.
          Assert.True(DateTime.Now < end, "no line with \"" + text + "\" in:\n" + string.Join("\n", lines));
          // Waiting releases the lock so the output handler can add lines; 200 ms bounds each
          // wait.
          Monitor.Wait(lines, 200);
        }
      }
    }

    public void Dispose()
    {
      // Kill is not called on a process that has already exited, where it would throw.
      if (!Process.HasExited)
        Process.Kill();
    }

    public static string NewFolder()
    {
      string
        dir = Path.Combine(Path.GetTempPath(), "weldavik-tests", Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      return dir;
    }

    public static int FreePort()
    {
      TcpListener
        listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
      // The port is released so the program started next can bind it.
      listener.Stop();
      return port;
    }
  }

  // The SQL Server stand-in of stubs/SqlServer on a free port, with a database file of its own.
  public sealed class StandIn : IDisposable
  {
    public readonly string
      ConnectionString;
    readonly Running
      server;
    readonly string
      dir = Running.NewFolder();

    public StandIn()
    {
      string
        root = AppDomain.CurrentDomain.BaseDirectory;
      // Walks up from the test binaries to the folder that holds stubs.
      while (!Directory.Exists(Path.Combine(root, "stubs")))
        root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
      string
        dll = Directory.GetFiles(Path.Combine(root, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories)
          .OrderByDescending(File.GetLastWriteTime).First();
      int
        port = Running.FreePort();
      // test.db is relative to the folder, so each instance has its own database file.
      server = new Running("dotnet", "\"" + dll + "\" " + port + " test.db", dir);
      server.WaitFor("listening");
      ConnectionString = "Data Source=127.0.0.1," + port + ";Initial Catalog=WeldaVik;User ID=test;Password=test";
    }

    public void Dispose()
    {
      server.Dispose();
      // The process must be gone before its folder can be deleted.
      server.Process.WaitForExit(5000);
      Directory.Delete(dir, true);
    }
  }

  // WeldaVik.exe started under mono in a folder of its own, with its own WeldaVik.exe.config.
  public sealed class Service : IDisposable
  {
    public readonly Running
      Program;
    public readonly string
      Addr, LogPath;
    readonly string
      dir = Running.NewFolder();

    public Service(string addr, string connectionString)
    {
      string
        bin = AppDomain.CurrentDomain.BaseDirectory;
      // Each instance runs from its own folder, so config and log are its own.
      foreach (string file in new[] { "WeldaVik.exe", "ClientDbLib.dll" })
        File.Copy(Path.Combine(bin, file), Path.Combine(dir, file));
      // Without an address, a free loopback port is used.
      Addr = addr ?? "net.tcp://127.0.0.1:" + Running.FreePort() + "/WeldaVik";
      LogPath = Path.Combine(dir, "WeldaVik.log");
      File.WriteAllText(Path.Combine(dir, "WeldaVik.exe.config"),
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n" +
        "    <add key=\"addr\" value=\"" + Addr + "\" />\n" +
        "    <add key=\"logPath\" value=\"" + LogPath + "\" />\n" +
        "    <add key=\"connectionStringSQL\" value=\"" + connectionString + "\" />\n" +
        "  </appSettings>\n</configuration>\n");
      Program = new Running("mono", "WeldaVik.exe", dir);
    }

    public void Dispose()
    {
      Program.Dispose();
      Program.Process.WaitForExit(5000);
      Directory.Delete(dir, true);
    }
  }

  // A client of the chat service: its channel, and the callbacks that reached it.
  public sealed class Client : IChatCallback, IDisposable
  {
    public readonly List<string>
      Calls = new List<string>();
    readonly DuplexChannelFactory<IChat>
      factory;
    internal readonly IChat
      Chat;

    public Client(string addr)
    {
      factory = new DuplexChannelFactory<IChat>(new InstanceContext(this), new NetTcpBinding(), new EndpointAddress(addr));
      // Mono's transaction flow factory leaves an open TransactionScope on the thread that opens it,
      // which would enlist the test's own SqlClient calls: open it on a thread of its own.
      Thread
        opener = new Thread(() => factory.Open());
      opener.Start();
      opener.Join();
      Chat = factory.CreateChannel();
    }

    public void Receive(UserTabInfo sender, UserConversationInfo message)
    {
      Add("Receive " + sender.UserID + " " + message.text);
    }

    public void UserEnter(UserTabInfo userTab)
    {
      Add("UserEnter " + userTab.UserID + " " + userTab.TabID);
    }

    public void UserLeave(UserTabInfo userTab)
    {
      Add("UserLeave " + userTab.UserID + " " + userTab.TabID);
    }

    void Add(string call)
    {
      lock (Calls)
      {
        Calls.Add(call);
        Monitor.PulseAll(Calls);
      }
    }

    // Waits until a call reached this client.
    public void Wait(string call)
    {
      DateTime
        end = DateTime.Now.AddSeconds(30);
      lock (Calls)
      {
        // Returns at the deadline without failing; the Assert in Expect then reports what arrived.
        while (!Calls.Contains(call) && DateTime.Now < end)
          Monitor.Wait(Calls, 200);
      }
    }

    // Waits until the callbacks that reached this client are the expected ones.
    public void Expect(params string[] calls)
    {
      if (calls.Length > 0)
        Wait(calls[calls.Length - 1]);
      // Gives late calls time to arrive, so one beyond those expected fails the comparison.
      Thread.Sleep(500);
      lock (Calls)
        Assert.Equal(calls, Calls);
    }

    public void Dispose()
    {
      // Abort drops the channel without closing it with the service, which then finds the client
      // gone.
      factory.Abort();
    }
  }
}

/*
 * Hosts ChatService at the base address from the addr setting and serves until ENTER is pressed,
 * then aborts and closes the host. If opening fails, it prints the error, aborts and closes any
 * host already created, and still waits for ENTER before returning.
 */
using System;
using System.ServiceModel;
using System.Configuration;

namespace WeldaVik
{
  /// <summary>
  /// host process accessing the chat service
  /// </summary>
  static class Program
  {
    [STAThread]
    static void Main(string[] args)
    {
      Uri
        chatServAddr = null;

      ServiceHost
        host = null;
      try
      {
        chatServAddr = new Uri(ConfigurationManager.AppSettings["addr"]);

        host = new ServiceHost
          (typeof(ChatService),
           chatServAddr);
        host.Open();
      }
      catch (Exception e)
      {
        Console.WriteLine("Error starting WeldaVik error=" + e.Message);
        if (host != null)
        {
          host.Abort();
          host.Close();
        }
        Console.WriteLine("Press ENTER to stop chat service...");
        Console.ReadLine();
        return;
      }

      Console.WriteLine("Chat service listen on endpoint {0}",
        chatServAddr.ToString());
      Console.WriteLine("Press ENTER to stop chat service...");
      Console.ReadLine();
      host.Abort();
      host.Close();
    }
  }
}

/*
 * Starts WeldaVik.exe through Service and checks its console output. It then sends Enter on
 * standard input and requires exit within 20 seconds. With a null address, Service picks a free
 * loopback net.tcp port.
 */
using Xunit;

namespace WeldaVik.Tests
{
  // WeldaVik.exe started under mono, as a user starts it.
  public class ProgramTests
  {
    [Fact]
    public void ListensUntilEnter()
    {
      using (Service service = new Service(null, "Data Source=127.0.0.1,1;User ID=x;Password=x"))
      {
        // The whole line must equal the prefix plus Addr, so the program prints the address it
        // read from its config.
        Assert.Equal("Chat service listen on endpoint " + service.Addr, service.Program.WaitFor("Chat service listen on endpoint"));
        service.Program.Process.StandardInput.WriteLine();
        Assert.True(service.Program.Process.WaitForExit(20000));
      }
    }

    [Fact]
    public void ReportsABadAddress()
    {
      using (Service service = new Service("not an address", "Data Source=127.0.0.1,1;User ID=x;Password=x"))
      {
        // Even after failing to start it still waits for Enter before exiting.
        service.Program.WaitFor("Error starting WeldaVik error=");
        service.Program.Process.StandardInput.WriteLine();
        Assert.True(service.Program.Process.WaitForExit(20000));
      }
    }
  }
}

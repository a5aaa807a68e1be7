/*
 * Starts the program's HTTP listener on a free loopback port over a new temporary folder;
 * disposing closes the listener and deletes that folder with its contents.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Tests {
  /// <summary>
  /// The staging repository stand-in on a free port, over a temporary folder.
  /// </summary>
  public sealed class StagingFixture : IDisposable {
    private readonly HttpListener listener;

    public StagingFixture() {
      Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
      Directory.CreateDirectory(Folder);
      Url = "http://localhost:" + FreePort() + "/stager";
      listener = StagingRepository.Program.Start(Url, Folder);
    }

    public string Folder { get; }

    public string Url { get; }

    public static int FreePort() {
      // Port 0 lets the operating system assign an unused port, which is read back and then
      // released so the listener can bind it.
      TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      return port;
    }

    public void Dispose() {
      listener.Close();
      Directory.Delete(Folder, true);
    }
  }
}

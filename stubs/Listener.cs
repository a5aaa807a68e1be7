// Part of the stand-ins for outside servers: answers each HTTP request under a base URL in turn,
// on a background thread.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Stubs {
  public static class Listener {
    /// <summary>
    /// A stand-in's start: its arguments are what it serves, then an optional base URL.
    /// </summary>
    public static void Run(string[] args, string usage, string defaultUrl, Func<string, string, HttpListener> start) {
      if (args.Length < 1) {
        Console.Error.WriteLine(usage);
        Environment.Exit(2);
      }
      string url = args.Length > 1 ? args[1] : defaultUrl;
      start(url, args[0]);
      Console.WriteLine("Listening at {0}, serving {1}", url, Path.GetFullPath(args[0]));
      Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Starts answering under url; close the returned listener to end.
    /// </summary>
    public static HttpListener Start(string url, Action<HttpListenerContext> answer) {
      HttpListener listener = new HttpListener();
      listener.Prefixes.Add(url.TrimEnd('/') + "/");
      listener.Start();
      Thread thread = new Thread(() => {
        while (listener.IsListening) {
          HttpListenerContext context;
          try {
            context = listener.GetContext();
          } catch (HttpListenerException) {
            return;
          } catch (ObjectDisposedException) {
            return;
          }
          try {
            answer(context);
          } catch (Exception e) {
            Console.Error.WriteLine("{0} {1}: {2}", context.Request.HttpMethod, context.Request.Url, e.Message);
          }
        }
      });
      thread.IsBackground = true;
      thread.Start();
      return listener;
    }
  }
}

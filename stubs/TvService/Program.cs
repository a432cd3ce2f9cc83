// Stand-in for MediaPortal TV Server's TvService.exe: stores TAG=VALUE arguments as settings,
// starts the StreamTv plug-in and stops it when Enter is pressed.
using System;
using StreamTv2;
using TvControl;
using TvDatabase;
using TvEngine;

namespace TvService
{
  internal class Controller : IController
  {
  }

  internal static class Program
  {
    private static void Main(string[] args)
    {
      TvBusinessLayer layer = new TvBusinessLayer();
      foreach (string arg in args)
      {
        string[] parts = arg.Split(new char[] { '=' }, 2);
        if (parts.Length == 2)
          layer.GetSetting(parts[0], parts[1]).Value = parts[1];
      }

      ITvServerPlugin plugin = new SmallWebServer();
      plugin.Start(new Controller());
      Console.WriteLine("StreamTv listens on http://*:{0}/TvServer/; press Enter to stop", layer.GetSetting("StreamTv.Http.Port", "8080").Value);
      Console.ReadLine();
      plugin.Stop();
    }
  }
}

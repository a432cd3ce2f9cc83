// Stand-in for MediaPortal TV Server's TvLibrary.Log.Log: writes to standard error in place of the server's log files.
using System;

namespace TvLibrary.Log
{
  public static class Log
  {
    public static void Error(string format, params object[] arg)
    {
      Console.Error.WriteLine(format, arg);
    }
  }
}

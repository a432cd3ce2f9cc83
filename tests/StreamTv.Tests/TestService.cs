/*
 * Implements IWebService as a scriptable fake. Public fields set the name, result, body, heartbeat
 * flag and buffer size that SmallWebServer sees. Every Process, HeartBeat and ClientDisconnected
 * call is appended to Calls with its client id, so tests can check the order. Process also keeps
 * the RequestDetails it received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using StreamTv2;
using TvControl;

namespace StreamTv.Tests
{
  /// <summary>
  /// A web service that records what SmallWebServer calls; also loaded as a plug-in from a copy of this assembly
  /// </summary>
  public class TestService : IWebService
  {
    #region Fields
    public string ServiceName = "testplugin";
    public ErrorCode Result = ErrorCode.Successful;
    public byte[] Body;
    public bool Heartbeat;
    public bool FailOnDisconnect;
    public int Buffer = 4096;
    public RequestDetails Details;
    public IController Controller;
    public readonly List<string> Calls = new List<string>();
    #endregion

    #region IWebService Members
    public string Name
    {
      get { return ServiceName; }
    }

    public bool HeatbeatRequired(string clientId)
    {
      return Heartbeat;
    }

    public int BufferSize(string clientId)
    {
      return Buffer;
    }

    public ErrorCode Process(string clientId, RequestDetails details, out Stream media, out string mime)
    {
      Details = details;
      Calls.Add("Process " + clientId);
      // Without a Body it streams "controller " plus the controller passed to Initialize, so tests
      // can see which controller arrived.
      media = new MemoryStream(Body ?? Encoding.UTF8.GetBytes("controller " + Controller));
      mime = "video/mp2t";
      return Result;
    }

    public void Initialize(IController controller)
    {
      Controller = controller;
    }

    public void HeartBeat(string clientId)
    {
      Calls.Add("HeartBeat " + clientId);
    }

    public void ClientDisconnected(string clientId)
    {
      Calls.Add("ClientDisconnected " + clientId);
      // Lets tests check that a failure after the stream was sent still ends the response.
      if (FailOnDisconnect)
        throw new InvalidOperationException("disconnect failed");
    }
    #endregion
  }
}

using System.IO;
using TvControl;
using TvDatabase;

namespace StreamTv2
{
  /// <summary>
  /// This is the result of IWebService.Process. Any value but Successful makes the server answer
  /// 500.
  /// </summary>
  public enum ErrorCode
  {
    Successful,
    InternalError,
    NotFound
  }

  /// <summary>
  /// Plugin contract. The clientId is a new GUID for each HTTP request, so per-client state lasts
  /// for one response only.
  /// </summary>
  public interface IWebService
  {
    /// <summary>
    /// Get the service name
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Get required heartbeat after every stream chunk?
    /// </summary>
    bool HeatbeatRequired(string clientId);

    /// <summary>
    /// Get recommended stream buffer size in bytes
    /// </summary>
    int BufferSize(string clientId);

    /// <summary>
    /// Process given request and give back an stream and its mime type
    /// </summary>
    ErrorCode Process(string clientId, RequestDetails details, out Stream media, out string mime);

    /// <summary>
    /// Called once when the plugin is loaded
    /// </summary>
    void Initialize(IController controller);

    /// <summary>
    /// Send heartbeat to inform service that client is alive
    /// </summary>
    void HeartBeat(string clientId);

    /// <summary>
    /// Inform service when client disconnected
    /// </summary>
    void ClientDisconnected(string clientId);
  }
}

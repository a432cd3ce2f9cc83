/*
 * Sends bare HTTP error replies to a listener client. Each of the four methods sets a status code
 * and its text, HTTP/1.1, no keep-alive and an empty body, then closes the response. Exceptions
 * from the header setters are swallowed so that the close in the finally block is still reached;
 * SmallWebServer calls these for missing files, unknown modules and failed module processing.
 */
using System;
using System.Net;

namespace StreamTv2
{
  internal static class HttpResponses
  {
    /// <summary>
    /// Answers 503. The context is passed by ref, but only its Response is touched, and once this
    /// returns nothing more can be written to it.
    /// </summary>
    public static void ServerBusy(ref HttpListenerContext clientContext)
    {
      var response = clientContext.Response;
      //Respond error message
      try
      {
        response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
        response.StatusDescription = "Service Unavailable";
        response.ProtocolVersion = HttpVersion.Version11;
        response.KeepAlive = false;
        // A zero length tells the client that the status line and headers are the whole reply.
        response.ContentLength64 = 0;
      }
      catch (Exception)
      {
      }
      finally
      {
        // Runs even when a setter above threw, so the client connection is released in every case.
        response.Close();
      }
    }

    public static void NotImplemented(ref HttpListenerContext clientContext)
    {
      var response = clientContext.Response;
      //Respond error message
      try
      {
        response.StatusCode = (int)HttpStatusCode.NotImplemented;
        response.StatusDescription = "Not Implemented";
        response.ProtocolVersion = HttpVersion.Version11;
        response.KeepAlive = false;
        response.ContentLength64 = 0;
      }
      catch (Exception)
      {
      }
      finally
      {
        response.Close();
      }
    }

    public static void NotFound(ref HttpListenerContext clientContext)
    {
      var response = clientContext.Response;
      //Respond error message
      try
      {
        response.StatusCode = (int)HttpStatusCode.NotFound;
        response.StatusDescription = "Not Found";
        response.ProtocolVersion = HttpVersion.Version11;
        response.KeepAlive = false;
        response.ContentLength64 = 0;
      }
      catch (Exception)
      {
      }
      finally
      {
        response.Close();
      }
    }

    /// <summary>
    /// Used by SmallWebServer when a module reports failure or throws, and as the last answer when
    /// handling a request throws.
    /// </summary>
    public static void InternalServerError(ref HttpListenerContext clientContext)
    {
      var response = clientContext.Response;
      //Respond error message
      try
      {
        response.StatusCode = (int)HttpStatusCode.InternalServerError;
        response.StatusDescription = "Internal Server Error";
        response.ProtocolVersion = HttpVersion.Version11;
        response.KeepAlive = false;
        response.ContentLength64 = 0;
      }
      catch (Exception)
      {
      }
      finally
      {
        response.Close();
      }
    }
  }
}

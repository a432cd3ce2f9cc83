/*
 * Runs an HTTP server as a TV server plugin. Start reads the port setting, listens under
 * /TvServer/ for any host, loads IWebService plugins, then begins accepting requests
 * asynchronously; each accepted request re-arms the listener before it is handled, so requests are
 * served concurrently on callback threads. A request path maps to a file under a wwwroot folder in
 * common application data. A file whose first line is the exact UTF-8 XML declaration names a
 * registered module whose Process supplies the stream; any other file is sent as-is, with a MIME
 * type sniffed from its first bytes.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Specialized;
using TvControl;
using TvDatabase;
using System.Xml.Linq;
using System.Reflection;
using TvLibrary.Log;
using StreamTv2.PluginsProvider;
using TvEngine;

namespace StreamTv2
{
  public class SmallWebServer : IDisposable, ITvServerPlugin
  {
    #region Fields
    /// <summary>
    /// Set by Start and cleared by Stop, so Start must run before Stop.
    /// </summary>
    HttpListener listener = null;
    #endregion

    #region Public Methods
    public SmallWebServer()
    {
    }

    public void Start(IController controller)
    {
      TvBusinessLayer layer = new TvBusinessLayer();
      // Port comes from the StreamTv.Http.Port setting, default 8080; a non-numeric value makes
      // Convert.ToInt32 throw, and Start fails before listening.
      int httpPort = Convert.ToInt32(layer.GetSetting("StreamTv.Http.Port", "8080").Value);

      listener = new HttpListener();
      // The * wildcard accepts any host name; only URLs under /TvServer/ reach this listener.
      listener.Prefixes.Add(string.Format("http://*:{0}/TvServer/", httpPort));
      listener.Start();

      //Load plugins assemblies
      LoadPlugins(controller);

      // Plugins are registered before the first accept, so requests queued since listener.Start
      // wait until the registry is filled. The listener travels as async state to the callback.
      listener.BeginGetContext(new AsyncCallback(ConnectionRecieved), listener);
    }

    public void Stop()
    {
      listener.Stop();

      //Close listener
      listener.Close();
      listener = null;
    }

    #endregion

    #region Event handler
    /// <summary>
    /// Recieve new connections
    /// </summary>
    private void ConnectionRecieved(IAsyncResult ar)
    {
      // Takes the listener from AsyncState rather than the field, which Stop sets to null.
      HttpListener listener = ar.AsyncState as HttpListener;
      HttpListenerContext context = null;
      try
      {
        // EndGetContext throws once the listener is stopped or the connection is lost; context
        // then stays null and only the re-arm check runs.
        context = listener.EndGetContext(ar);
      }
      catch (Exception)
      {
        //Listener stopped or connection lost
      }

      try
      {
        if (listener.IsListening)
        {
          // Re-arming before ProcessClient lets the next client be accepted while this one
          // streams, which can last as long as the media does.
          listener.BeginGetContext(new AsyncCallback(ConnectionRecieved), ar.AsyncState);
        }

        if (context != null)
        {
          ProcessClient(context);
        }
      }
      catch (Exception)
      {
        //Request failed, answer it if still possible
        try { HttpResponses.InternalServerError(ref context); }
        catch (Exception) { }
      }
    }
    #endregion

    #region Client handling
    delegate void Process(ref HttpListenerContext clientContext);

    private void ProcessClient(HttpListenerContext context)
    {
      //We got a connection!
      //Split parameters from file name
      Uri filePath = new Uri(context.Request.Url.OriginalString.Replace("%3F", "?"));
      // Query pairs are split by hand and not URL-decoded. For example, a=1&b gives a=1 and b with
      // an empty value, and for a=b=c only a=b is kept.
      NameValueCollection queries = new NameValueCollection();
      if (filePath.Query.Length > 0)
      {
        string[] queryParameters = filePath.Query.Substring(1).Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string queryPair in queryParameters)
        {
          if (queryPair.Contains('='))
          {
            string[] queryParts = queryPair.Split('=');
            if (queryParts.Count() >= 2)
              queries.Add(queryParts[0], queryParts[1]);
            else if (queryParts.Count() == 1)
              queries.Add(queryParts[0], "");
          }
          else
          {
            queries.Add(queryPair, "");
          }
        }
      }

      //Split request into pieces
      string filePathClean;
      string fileName;
      string ext;

      // IsFile is true only for file: URIs, so HTTP requests take the else branch.
      if (filePath.IsFile)
      {
        // Get the absolute path without any preceeding protocol
        filePathClean = filePath.LocalPath.Remove(filePath.LocalPath.LastIndexOf('\\'));
        fileName = filePath.LocalPath.Substring(filePath.LocalPath.LastIndexOf('\\')).Remove(filePath.LocalPath.LastIndexOf('.'));
        ext = filePath.LocalPath.Substring(filePath.LocalPath.LastIndexOf('.'));
      }
      else
      {
        // Example: /TvServer/live/tv.xml gives directory \live, fileName tv and ext xml.
        // /TvServer/ gives an empty directory and an empty fileName, which becomes index.html
        // below.
        filePathClean = filePath.AbsolutePath.Substring(0, filePath.AbsolutePath.LastIndexOf('/'));
        filePathClean = filePathClean.Replace("/", "\\");
        if (filePathClean.StartsWith(@"\TvServer"))
          filePathClean = filePathClean.Substring(@"\TvServer".Length);
        
        // The offset test treats a dot that sits in a directory name as no extension. For example,
        // /TvServer/a.b/c has its last dot before its last slash and is served extension-less.
        if (filePath.AbsolutePath.Contains('.') && filePath.AbsolutePath.LastIndexOf('.') - filePath.AbsolutePath.LastIndexOf('/') - 1 >= 0)
        {
          // Extract the filename from the path
          fileName = filePath.AbsolutePath.Substring(filePath.AbsolutePath.LastIndexOf('/') + 1, filePath.AbsolutePath.LastIndexOf('.') - filePath.AbsolutePath.LastIndexOf('/') - 1);
          // Extract the extension from the path
          ext = filePath.AbsolutePath.Substring(filePath.AbsolutePath.LastIndexOf('.') + 1);
        }
        else
        {
          fileName = filePath.AbsolutePath.Substring(filePath.AbsolutePath.LastIndexOf('/') + 1);
          ext = "";
        }
      }
      
      //No file specified, use index.html
      if (fileName == "")
        fileName = "index.html";

      //Build relative path
      string filePhysicalPath;
      // The physical file sits under wwwroot in the common application data folder. filePathClean
      // keeps its leading backslash, so it joins directly after wwwroot, and an empty ext adds no
      // dot.
      if (ext == "")
        filePhysicalPath = String.Format(@"{0}\Team MediaPortal\MediaPortal TV Server\StreamTv\wwwroot{1}\{2}",
          Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), filePathClean, fileName);
      else
        filePhysicalPath = String.Format(@"{0}\Team MediaPortal\MediaPortal TV Server\StreamTv\wwwroot{1}\{2}.{3}",
          Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), filePathClean, fileName, ext);

      //Check if requested file exists
      if (File.Exists(filePhysicalPath))
      {
        //Stream that contains requested file
        Stream stream = null;
        string mimeType = "";

        bool heartBeatRequired = false;
        // Each chunk is 4096 bytes unless the module's BufferSize overrides it.
        int bufferSize = 4096;
        IWebService loadedService = null;
        // A fresh GUID identifies this request to the plugin across Process, HeartBeat and
        // ClientDisconnected.
        string processID = Guid.NewGuid().ToString();

        StreamReader reader = File.OpenText(filePhysicalPath);
        // Only an exact match of this first line marks a module file; any other file, including
        // other XML, is served raw.
        if (reader.ReadLine() == "<?xml version=\"1.0\" encoding=\"utf-8\" ?>")
        {
          //Its a module request
          XDocument file = null;
          // A load failure leaves file null, so RequestDetails yields no module name and the
          // request gets a 404.
          try { file = XDocument.Load(filePhysicalPath); }
          catch (Exception) { }
          RequestDetails details = new RequestDetails(queries, file, context.Request.Url.Host, context.Request.Url.Port);

          //Check if requested module exists
          if (details.ModuleName != null && GlobalPluginsProvider.Instance.IsRegistered(details.ModuleName))
          {
            try
            {
              loadedService = GlobalPluginsProvider.Instance.Get(details.ModuleName) as IWebService;
              // Process fills stream and mimeType; heartbeat mode and buffer size are asked for
              // only when it reports Successful.
              if (loadedService.Process(processID, details, out stream, out mimeType) == ErrorCode.Successful)
              {
                heartBeatRequired = loadedService.HeatbeatRequired(processID);
                bufferSize = loadedService.BufferSize(processID);
              }
              else
              {
                HttpResponses.InternalServerError(ref context);
              }
            }
            catch (Exception)
            {
              HttpResponses.InternalServerError(ref context);
            }
          }
          else
          {
            // Reached for an unregistered module or a module file that could not be read.
            HttpResponses.NotFound(ref context);
          }
        }
        else
        {
          //Plain file request
          stream = new FileStream(filePhysicalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
          // FileShare.ReadWrite lets a file be served while another process still has it open for
          // writing.
          mimeType = GetMimeType(stream);
        }

        reader.Close();

        try
        {
          //Set response headers
          if (context.Request.ProtocolVersion == HttpVersion.Version10)
          {
            context.Response.ProtocolVersion = HttpVersion.Version10;
            context.Response.KeepAlive = true;
          }
          else
          {
            context.Response.ProtocolVersion = HttpVersion.Version11;
            context.Response.KeepAlive = true;
            context.Response.SendChunked = true;
          }

          context.Response.ContentType = mimeType;

          //Send stream to requested client
          if (heartBeatRequired)
          {
            byte[] buffer = new byte[bufferSize];
            int size = 0;
            while ((size = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
              context.Response.OutputStream.Write(buffer, 0, size);
              loadedService.HeartBeat(processID);
            }
          }
          else
          {
            byte[] buffer = new byte[bufferSize];
            int size = 0;
            while ((size = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
              context.Response.OutputStream.Write(buffer, 0, size);
            }
          }
        }
        catch (Exception)
        {
          // A write failure, such as the client hanging up, ends streaming here.
          if (stream != null)
            stream.Close();
        }

        //Close of and dispose objects if possible
        try { stream.Close(); }
        catch (Exception) { }
        // Runs for every module request that obtained a service, even one that did not stream, so
        // the plugin can release what it opened under this id.
        if (loadedService != null)
          loadedService.ClientDisconnected(processID);
      }
      else
      {
        // No file exists at the mapped path.
        HttpResponses.NotFound(ref context);
      }

      //Close of and dispose objects if possible
      try { context.Response.Close(); }
      catch (Exception) { }
    }

    #endregion

    #region Plugins handling
    private void LoadPlugins(IController controller)
    {
      // A missing Plugins folder makes GetFiles throw out of Start.
      string[] files = Directory.GetFiles(String.Format(@"{0}\Team MediaPortal\MediaPortal TV Server\StreamTv\Plugins", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)), "*.dll");
      foreach (string file in files)
      {
        try
        {
          Assembly loadedPlugin = Assembly.LoadFile(file);
          // GetTypes throws if any type in the assembly fails to load, so the whole DLL is skipped
          // and logged.
          Type[] types = loadedPlugin.GetTypes();
          if (loadedPlugin != null)
          {
            foreach (Type type in types)
              if (typeof(IWebService).IsAssignableFrom(type))
              {
                // Each matching type is created with its parameterless constructor, initialized
                // with the controller, then registered under its Name. A duplicate Name makes Add
                // throw, which skips the remaining types of that DLL.
                IWebService newService = Activator.CreateInstance(type) as IWebService;
                newService.Initialize(controller);
                GlobalPluginsProvider.Instance.Add(newService.Name, newService);
              }
          }
        }
        catch (Exception)
        {
          Log.Error("StreamTv: Error loading plugin: {0}", file);
        }
      }
    }
    #endregion

    #region Web Server methods
    /// <summary>
    /// Windows urlmon content sniffing. The MIME string comes back as a pointer to a Unicode
    /// string, which GetMimeType copies and then frees with FreeCoTaskMem.
    /// </summary>
    [DllImport(@"urlmon.dll", CharSet = CharSet.Auto)]
    private static extern UInt32 FindMimeFromData(UInt32 pBC, [MarshalAs(UnmanagedType.LPStr)] string pwzUrl, [MarshalAs(UnmanagedType.LPArray)] byte[] pBuffer, UInt32 cbSize, [MarshalAs(UnmanagedType.LPStr)] string pwzMimeProposed, UInt32 dwMimeFlags, out UInt32 ppwzMimeOut, UInt32 dwReserverd);

    /// <summary>
    /// Get the mime type of given stream by querying os api
    /// </summary>
    private string GetMimeType(Stream stream)
    {
      // Only the first 256 bytes are sniffed. The stream is then rewound so the whole file is
      // still sent afterwards.
      byte[] buffer = new byte[256];

      try
      {
        if (stream.Length >= 256)
          stream.Read(buffer, 0, 256);
        else
          stream.Read(buffer, 0, (int)stream.Length);

        stream.Position = 0;
      }
      catch (Exception)
      {
        // Reached when Length, Read or Position fails, for example on a stream that cannot seek.
        return "unknown/unknown";
      }

      try
      {
        UInt32 mimetype;
        FindMimeFromData(0, null, buffer, 256, null, 0, out mimetype, 0);
        IntPtr mimeTypePtr = new IntPtr(mimetype);
        string mime = Marshal.PtrToStringUni(mimeTypePtr);
        Marshal.FreeCoTaskMem(mimeTypePtr);

        return mime;
      }
      catch (Exception)
      {
        return "unknown/unknown";
      }
    }
    #endregion

    #region IDisposable Members
    /// <summary>
    /// Nothing is released here; the listener is shut down by Stop.
    /// </summary>
    public void Dispose()
    {
    }
    #endregion
  }
}

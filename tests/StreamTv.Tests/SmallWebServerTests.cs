/*
 * Exercises SmallWebServer over real HTTP. Each test writes files into the shared StreamTv wwwroot
 * and Plugins folders, registers TestService instances by module name in GlobalPluginsProvider,
 * then starts a server and checks the status, content type and body of its responses. xUnit builds
 * a new class instance per test, so the constructor hands every test its own port through the
 * StreamTv.Http.Port setting before Start runs. Stop sits in finally so a failed assertion still
 * releases the listener.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using StreamTv2;
using StreamTv2.PluginsProvider;
using TvControl;
using TvDatabase;
using TvEngine;
using Xunit;

// The tests share GlobalPluginsProvider, the settings and the data folders
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StreamTv.Tests
{
  /// <summary>
  /// Passed to Start as the host controller. Its random id in ToString lets a test tell which
  /// controller instance reached a plug-in, through the body "controller " + controller.
  /// </summary>
  public class TestController : IController
  {
    private readonly string id = Guid.NewGuid().ToString();

    public override string ToString()
    {
      return id;
    }
  }

  public class SmallWebServerTests
  {
    #region Fields
    /// <summary>
    /// Data folder the tests fill: wwwroot holds pages and module files, and Plugins holds
    /// assemblies.
    /// </summary>
    private static readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Team MediaPortal", "MediaPortal TV Server", "StreamTv");
    private static readonly string wwwroot = Path.Combine(root, "wwwroot");
    private static readonly string plugins = Path.Combine(root, "Plugins");
    /// <summary>
    /// Picked in the constructor and used by Get to build request URLs.
    /// </summary>
    private readonly int port;
    #endregion

    #region Helpers
    public SmallWebServerTests()
    {
      Directory.CreateDirectory(Path.Combine(wwwroot, "sub"));
      Directory.CreateDirectory(plugins);

      //Choose a free port through the setting that Start reads
      TcpListener free = new TcpListener(IPAddress.Loopback, 0);
      free.Start();
      // Port 0 lets the OS choose an unused port, and LocalEndpoint reports which one after Start.
      port = ((IPEndPoint)free.LocalEndpoint).Port;
      // Released so the server started by the test can bind the same port.
      free.Stop();
      new TvBusinessLayer().GetSetting("StreamTv.Http.Port", "8080").Value = port.ToString();
    }

    /// <summary>
    /// Sends one GET to /TvServer/ plus the path and returns status, Content-Type and the whole
    /// body as text. Error statuses come back as values, while failures with no response, such as a
    /// refused connection, still throw WebException.
    /// </summary>
    private (HttpStatusCode status, string mime, string body) Get(string path)
    {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format("http://127.0.0.1:{0}/TvServer/{1}", port, path));
      // No proxy and no keep-alive, so every call opens its own connection straight to the
      // loopback server.
      request.Proxy = null;
      request.KeepAlive = false;
      // Ten-second limits make a server that never answers fail the test instead of hanging it.
      request.Timeout = 10000;
      request.ReadWriteTimeout = 10000;
      HttpWebResponse response;
      try
      {
        response = (HttpWebResponse)request.GetResponse();
      }
      catch (WebException e) when (e.Response != null)
      {
        // HttpWebRequest throws on 4xx and 5xx statuses, and the response inside the exception
        // still carries the status the tests assert on.
        response = (HttpWebResponse)e.Response;
      }
      using (response)
      using (StreamReader reader = new StreamReader(response.GetResponseStream()))
      {
        return (response.StatusCode, response.ContentType, reader.ReadToEnd());
      }
    }

    /// <summary>
    /// Writes a module descriptor whose name attribute selects the registered service, with options
    /// given as raw XML. For example, WriteModule("a.xml", "x") gives &lt;module
    /// name="x"&gt;&lt;/module&gt;.
    /// </summary>
    private static void WriteModule(string file, string module, string options = "")
    {
      File.WriteAllText(Path.Combine(wwwroot, file),
        "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<module name=\"" + module + "\">" + options + "</module>\n");
    }
    #endregion

    #region Tests
    [Fact]
    public void PlainFilesAreServedUntilStop()
    {
      File.WriteAllText(Path.Combine(wwwroot, "index.html"), "<html>index</html>");
      File.WriteAllText(Path.Combine(wwwroot, "sub", "page.txt"), "page text");

      ITvServerPlugin plugin = new SmallWebServer();
      plugin.Start(new TestController());
      try
      {
        // An empty path is expected to serve index.html.
        var index = Get("");
        var page = Get("sub/page.txt");
        Assert.Equal((HttpStatusCode.OK, "<html>index</html>"), (index.status, index.body));
        Assert.Equal((HttpStatusCode.OK, "page text"), (page.status, page.body));
        Assert.Equal(HttpStatusCode.NotFound, Get("missing.txt").status);
      }
      finally
      {
        plugin.Stop();
      }
      // After Stop nothing listens, so the request gets no response and Get rethrows the
      // WebException.
      Assert.Throws<WebException>(() => Get(""));
    }

    [Fact]
    public void ModuleRequestStreamsTheNamedServiceWithTheMergedQuery()
    {
      // The test expects three HeartBeat calls for this ten-byte body when it is read four bytes
      // at a time (4, 4, 2).
      TestService service = new TestService { ServiceName = "live", Body = Encoding.ASCII.GetBytes("0123456789"), Heartbeat = true, Buffer = 4 };
      GlobalPluginsProvider.Instance.Replace("live", service);
      // quality and language are changeable, while channel and format are not.
      WriteModule("live.xml", "live",
        "<option name=\"quality\" changeable=\"true\">low</option>" +
        "<option name=\"language\" changeable=\"true\">en</option>" +
        "<option name=\"channel\" changeable=\"false\">1</option>" +
        "<option name=\"format\" changeable=\"false\">ts</option>");

      SmallWebServer server = new SmallWebServer();
      server.Start(new TestController());
      try
      {
        // Expected merge: quality=high comes from the query, language=en from the file, channel
        // stays 1 because it is not changeable, format=ts, and the valueless flag arrives as an
        // empty string.
        Assert.Equal((HttpStatusCode.OK, "video/mp2t", "0123456789"), Get("live.xml?quality=high&channel=5&flag"));
      }
      finally
      {
        server.Stop();
      }

      NameValueCollection query = service.Details.Query;
      Assert.Equal(new[] { "high", "en", "1", "ts", "" }, new[] { query["quality"], query["language"], query["channel"], query["format"], query["flag"] });
      Assert.Equal(("127.0.0.1", port), (service.Details.HostName, service.Details.ServerPort));
      // The id is whatever the server passed to Process. The same id must reach every later call
      // for that request, ending with ClientDisconnected.
      string id = service.Calls[0].Substring("Process ".Length);
      Assert.Equal(new[] { "Process " + id, "HeartBeat " + id, "HeartBeat " + id, "HeartBeat " + id, "ClientDisconnected " + id }, service.Calls);
    }

    [Fact]
    public void ModuleErrorsAnswerNotFoundAndInternalServerError()
    {
      GlobalPluginsProvider.Instance.Replace("failing", new TestService { ServiceName = "failing", Result = ErrorCode.InternalError });
      WriteModule("failing.xml", "failing");
      WriteModule("nobody.xml", "nobody");
      GlobalPluginsProvider.Instance.Replace("unclosed", new TestService { ServiceName = "unclosed", FailOnDisconnect = true });
      WriteModule("unclosed.xml", "unclosed");
      File.WriteAllText(Path.Combine(wwwroot, "noname.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<channels/>\n");
      File.WriteAllText(Path.Combine(wwwroot, "broken.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<module name=\"failing\">\n");

      SmallWebServer server = new SmallWebServer();
      server.Start(new TestController());
      try
      {
        // A module with no registered service, a file without a module element and malformed XML
        // all give 404. A service returning InternalError gives 500.
        Assert.Equal(HttpStatusCode.NotFound, Get("nobody.xml").status);
        Assert.Equal(HttpStatusCode.InternalServerError, Get("failing.xml").status);
        Assert.Equal(HttpStatusCode.NotFound, Get("noname.xml").status);
        Assert.Equal(HttpStatusCode.NotFound, Get("broken.xml").status);
        //A service failing after its stream was sent still lets the response end
        var unclosed = Get("unclosed.xml");
        // With no Body and no Initialize call, TestService sends "controller " + null, which is
        // just "controller ".
        Assert.Equal((HttpStatusCode.OK, "controller "), (unclosed.status, unclosed.body));
      }
      finally
      {
        server.Stop();
      }
    }

    [Fact]
    public void PluginFromThePluginsFolderIsInitializedAndServesItsModule()
    {
      string copy = Path.Combine(plugins, "TestPlugin.dll");
      // Copying this test assembly into Plugins makes TestService, default name testplugin,
      // loadable as a plug-in. The expected body shows Start must initialize it with this
      // controller.
      File.Copy(typeof(TestService).Assembly.Location, copy, true);
      WriteModule("plugin.xml", "testplugin");
      TestController controller = new TestController();

      SmallWebServer server = new SmallWebServer();
      server.Start(controller);
      try
      {
        var response = Get("plugin.xml");
        Assert.Equal((HttpStatusCode.OK, "controller " + controller), (response.status, response.body));
      }
      finally
      {
        server.Stop();
        // Removing the copy and the registration keeps the loaded plug-in from reaching later
        // tests.
        File.Delete(copy);
        GlobalPluginsProvider.Instance.Remove("testplugin");
      }
    }

    [Fact]
    public void PluginsProviderKeepsServicesByName()
    {
      PluginsProvider provider = new PluginsProvider();
      object first = new object();
      object second = new object();

      provider.Add("service", first);
      Assert.True(provider.IsRegistered("service"));
      Assert.Same(first, provider.Get("service"));
      provider.Replace("service", second);
      Assert.Same(second, provider.Get("service"));
      provider.Remove("service");
      Assert.False(provider.IsRegistered("service"));
      // Once a name is removed, Get throws ArgumentException instead of returning null.
      Assert.Throws<ArgumentException>(() => provider.Get("service"));
    }
    #endregion
  }
}

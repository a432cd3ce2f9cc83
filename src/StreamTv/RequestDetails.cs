/*
 * Builds the parameter set a plugin module receives. The URL query is merged with the option
 * elements of the module's XML file, and the host and port the request came in on are kept
 * alongside. Options marked changeable=false overwrite any client value, while changeable options
 * only fill in keys the client did not send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Specialized;

namespace StreamTv2
{
  public class RequestDetails
  {
    private string moduleName;
    private string hostname;
    private int httpPort;
    private NameValueCollection query;

    public string ModuleName
    {
      get { return moduleName; }
    }

    public string HostName
    {
      get { return hostname; }
    }

    public int ServerPort
    {
      get { return httpPort; }
    }

    public NameValueCollection Query
    {
      get { return query; }
    }

    public RequestDetails(NameValueCollection requestQuery, XDocument localFile, string host, int port)
    {
      if (requestQuery != null)
        query = requestQuery;
      else
        query = new NameValueCollection();

      // A null document, a missing module element or attribute, or a changeable value that
      // bool.Parse rejects all land in the catch, which sets Query to null; ModuleName stays null
      // only if the failure came before it was read.
      try
      {
        //Get module name
        moduleName = localFile.Element("module").Attribute("name").Value;

        //Get details
        List<Tuple<string, string, bool>> fileOptions =
          (from items in localFile.Descendants("option") select new Tuple<string, string, bool>(items.Attribute("name").Value, items.Value, bool.Parse(items.Attribute("changeable").Value))).ToList();
        foreach (Tuple<string, string, bool> option in fileOptions)
        {
          // Example: for URL channel=5 and an option channel with value 3, a fixed option gives
          // channel=3, while a changeable one leaves channel=5.
          if (!option.Item3)
          {
            if (query.AllKeys.Contains(option.Item1))
              query.Set(option.Item1, option.Item2);
            else
              query.Add(option.Item1, option.Item2);
          }
          else
          {
            if (!query.AllKeys.Contains(option.Item1))
              query.Add(option.Item1, option.Item2);
          }
        }
      }
      catch (Exception)
      {
        //Not an xml or invalid xml
        query = null;
      }
      
      hostname = host;
      httpPort = port;
    }
  }
}

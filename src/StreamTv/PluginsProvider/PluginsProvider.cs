using System;
using System.Collections.Generic;

namespace StreamTv2.PluginsProvider
{
  /// <summary>
  /// Registry keyed by name. Keys are case-sensitive, and adding a duplicate name throws
  /// ArgumentException.
  /// </summary>
  public class PluginsProvider
  {
    readonly Dictionary<string, object> services;

    public PluginsProvider()
    {
      services = new Dictionary<string, object>();
    }
    /// <summary>
    /// This method returns a bool indicating whether a service of the specified type name is registered.
    /// </summary> 
    public bool IsRegistered(string name)
    {
      return services.ContainsKey(name);
    }
    
    /// <summary>
    /// This method adds a service whose type name and implementation are provided by the caller.
    /// </summary>    
    public void Add(string name, object service)
    {
      services.Add(name, service);
    }
    
    /// <summary>
    /// This method gets a service by its name.
    /// </summary>    
    public object Get(string name)
    {
      // An unknown name throws rather than returning null, so callers check IsRegistered first.
      if (services.ContainsKey(name))
        return services[name];
      throw new ArgumentException(string.Format(
        "Service {0} is not registered", name));
    }

    public void Remove(string name)
    {
      if (services.ContainsKey(name))
        services.Remove(name);
    }

    /// <summary>
    /// This works whether or not the name was registered before.
    /// </summary>
    public void Replace(string name, object service)
    {
      Remove(name);
      Add(name, service);
    }
  }
  
  public class GlobalPluginsProvider
  {
    private static PluginsProvider _provider = null;

    /// <summary>
    /// The provider is created on first access and shared after that.
    /// </summary>
    public static PluginsProvider Instance
    {
      get
      {
        if (_provider == null)
          _provider = new PluginsProvider();

        return _provider;
      }
    }
  }
}

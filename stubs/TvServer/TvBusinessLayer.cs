// Stand-in for MediaPortal TV Server's TvDatabase (TvBusinessLayer and Setting):
// an in-memory settings table in place of the host's database.
using System.Collections.Generic;

namespace TvDatabase
{
  public class Setting
  {
    public string Value { get; set; }
  }

  public class TvBusinessLayer
  {
    #region Fields
    private static readonly Dictionary<string, Setting> settings = new Dictionary<string, Setting>();
    #endregion

    #region Public Methods
    /// <summary>
    /// Get the setting of the given tag, created with the default value when there is none
    /// </summary>
    public Setting GetSetting(string tagName, string defaultValue)
    {
      Setting setting;
      if (!settings.TryGetValue(tagName, out setting))
      {
        setting = new Setting { Value = defaultValue };
        settings.Add(tagName, setting);
      }
      return setting;
    }
    #endregion
  }
}

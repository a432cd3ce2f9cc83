// Stand-in for MediaPortal TV Server's PluginBase (TvEngine.ITvServerPlugin): how the host starts and stops a plug-in.
using TvControl;

namespace TvEngine
{
  public interface ITvServerPlugin
  {
    void Start(IController controller);

    void Stop();
  }
}

// Stand-in for MediaPortal TV Server's TvControl.IController: StreamTv only hands it on to its plug-ins.
namespace TvControl
{
  public interface IController
  {
  }
}

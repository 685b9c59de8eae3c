/*
 * Holds a name paired with a whole number of seconds.
 */
namespace Gaea.UI.Dialogs {
  public class NodeStat {
    public string Name { get; set; }
    public int Seconds { get; set; }
  }
}

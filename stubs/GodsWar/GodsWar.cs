// Stand-in for the game, GodsWar.exe: one plain window titled GodsWar, nothing else. The game's side
// of the voice mailboxes is played by whoever runs it.
using System.Windows.Forms;

static class GodsWar
{
  [STAThread]
  static void Main() => Application.Run(new Form { Text = "GodsWar" });
}

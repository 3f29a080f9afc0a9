/*
 * Shows the talk-key dialog with its own message loop on a background STA thread, so Open returns
 * at once. The lock allows at most one dialog: a second Open brings the existing window forward,
 * and the opening flag covers the gap before the new thread stores its form. TalkKeys is told the
 * dialog is open before the thread starts and closed when it ends. The end of the thread also sets
 * the completed flag.
 */
namespace WeltaRio;

using System.Windows.Forms;

sealed class TalkDialogHost(TalkKeys model) : IDisposable
{
  private readonly TalkKeys keys = model;
  private TalkKeyDialog? form;
  private bool opening;
  private int completed;
  /// <summary>
  /// Reads and clears the flag in one atomic step, so each finished dialog is reported once.
  /// </summary>
  public bool TakeCompleted()
  {
    return System.Threading.Interlocked.Exchange(ref completed, 0) != 0;
  }
  private readonly object dialogLock = new();
  public void Open()
  {
    lock (dialogLock)
    {
      if (form is not null)
      {
        TalkKeyDialog existing = form;
        // The form belongs to the dialog thread, so activation is posted to that thread with
        // BeginInvoke.
        try { existing.BeginInvoke(() => { if (!existing.IsDisposed) { existing.Activate(); existing.BringToFront(); } }); } catch { }
        return;
      }
      if (opening) return;
      opening = true; keys.SetDialogOpen(true);
    }
    Thread thread = new(() =>
    {
      try
      {
        Application.EnableVisualStyles();
        using TalkKeyDialog dialog = new(keys);
        dialog.Shown += delegate { dialog.WindowState = FormWindowState.Normal; dialog.ShowInTaskbar = true; dialog.BringToFront(); dialog.Activate(); };
        lock (dialogLock) { form = dialog; opening = false; }
        Application.Run(dialog);
      }
      catch { }
      finally { lock (dialogLock) { form = null; opening = false; } keys.SetDialogOpen(false); System.Threading.Interlocked.Exchange(ref completed, 1); }
    })
    { IsBackground = true, Name = "Weltario key picker" };
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start();
  }
  public void Dispose()
  {
    lock (dialogLock)
      if (form is { } existing)
        try { existing.BeginInvoke(() => { if (!existing.IsDisposed) existing.Close(); }); } catch { }
  }
}

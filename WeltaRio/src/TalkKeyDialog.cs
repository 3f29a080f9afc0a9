/*
 * Lets the user pick a key, a modifier chord or a side mouse button as the talk key, and saves it
 * through TalkKeys. Every choice goes through Choose, which validates it with TalkBinding.Capture
 * and clears the confirmation tick. UpdateSave then checks a fresh copy of the game's key map and
 * enables Save only for a valid, ticked candidate that the game does not use. SelfTest drives the
 * same flow offscreen on its own STA thread.
 */
namespace WeltaRio;

using System.Drawing;
using System.Windows.Forms;

sealed class TalkKeyDialog : Form
{
  private readonly TalkKeys keys;
  private readonly Label selected;
  private readonly Label warning;
  private readonly CheckBox confirmed;
  private readonly Button save;
  private readonly TextBox capture;
  private TalkBinding? candidate;
  private bool capturing;
  readonly bool fixture;
  protected override bool ShowWithoutActivation
  {
    // In the offscreen fixture the form appears without taking focus from other windows.
    get { return fixture || base.ShowWithoutActivation; }
  }
  public TalkKeyDialog(TalkKeys model, bool offscreenFixture = false)
  {
    fixture = offscreenFixture;
    keys = model;
    Text = "Galnolio - Set talk key"; ClientSize = new(520, 350); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen; KeyPreview = true;
    Controls.Add(new Label { Left = 16, Top = 15, Width = 488, Height = 28, Text = "Current talk key: " + keys.Label });
    Controls.Add(new Label { Left = 16, Top = 47, Width = 488, Height = 49, Text = "No talk key is assigned by default. Game input is never remapped.\nChoose a key or chord that you know is unused in your game." });
    Button capButton = new() { Left = 16, Top = 103, Width = 135, Height = 28, Text = "Capture key / chord" };
    capture = new() { Left = 161, Top = 105, Width = 343, Height = 25, ReadOnly = true, Text = "Click Capture, then press a key" };
    capButton.Click += (_, _) => { capturing = true; capture.Text = "Press key or chord here; side mouse buttons also work"; capture.Focus(); };
    // Bare Ctrl, Alt and Shift presses are skipped so that a chord waits for its main key. The
    // mask uses Ctrl 1, Alt 2 and Shift 4, so Ctrl+Shift+F8 calls Choose(119, 5).
    capture.KeyDown += (_, e) => { if (!capturing || e.KeyCode is Keys.ControlKey or Keys.Menu or Keys.ShiftKey or Keys.LControlKey or Keys.RControlKey or Keys.LMenu or Keys.RMenu or Keys.LShiftKey or Keys.RShiftKey) return; Choose((int)e.KeyCode, (e.Control ? 1 : 0) | (e.Alt ? 2 : 0) | (e.Shift ? 4 : 0)); e.Handled = true; e.SuppressKeyPress = true; };
    // Side buttons map to code 5 (Mouse4) and code 6 (Mouse5). Mouse events carry no modifier
    // flags, so the held modifiers are read from the keyboard state.
    capture.MouseDown += (_, e) => { if (capturing && (e.Button == MouseButtons.XButton1 || e.Button == MouseButtons.XButton2)) Choose(e.Button == MouseButtons.XButton1 ? 5 : 6, Modifiers()); };
    Controls.Add(capButton); Controls.Add(capture);
    Button m4 = new() { Left = 16, Top = 140, Width = 110, Height = 27, Text = "Choose Mouse4" };
    m4.Click += (_, _) => Choose(5, 0);
    Button m5 = new() { Left = 136, Top = 140, Width = 110, Height = 27, Text = "Choose Mouse5" };
    m5.Click += (_, _) => Choose(6, 0);
    Controls.Add(m4); Controls.Add(m5);
    selected = new() { Left = 16, Top = 177, Width = 488, Height = 24, Text = "New talk key: none selected" };
    Controls.Add(selected);
    warning = new() { Left = 16, Top = 204, Width = 488, Height = 53, ForeColor = Color.DarkRed, Text = "Some game shortcuts may not be listed.\nConfirm this key is free before saving." };
    Controls.Add(warning);
    confirmed = new() { Left = 16, Top = 261, Width = 488, Height = 24, Text = "I checked that this key or chord is unused in my game." }; confirmed.CheckedChanged += (_, _) => UpdateSave(); Controls.Add(confirmed);
    // TalkKeys.Save checks the choice again. On failure UpdateSave runs first because it rewrites
    // the warning, and the failure text is set after it so that it stays visible.
    save = new() { Left = 16, Top = 302, Width = 142, Height = 31, Text = "Save binding", Enabled = false }; save.Click += (_, _) => { try { keys.Save(candidate, confirmed.Checked); DialogResult = DialogResult.OK; Close(); } catch { UpdateSave(); warning.Text = "Cannot save this binding. Review game keys and choose again."; } };
    Button clear = new() { Left = 170, Top = 302, Width = 142, Height = 31, Text = "Clear binding" }; clear.Click += (_, _) => { try { keys.Save(null, false); DialogResult = DialogResult.OK; Close(); } catch { warning.Text = "Cannot save the private voice preference."; } };
    Button close = new() { Left = 324, Top = 302, Width = 180, Height = 31, Text = "Cancel", DialogResult = DialogResult.Cancel };
    Controls.Add(save); Controls.Add(clear); Controls.Add(close); CancelButton = close;
    // Fixture dialogs sit far offscreen and out of the taskbar, so tests can draw them without
    // showing a window.
    if (fixture)
    {
      StartPosition = FormStartPosition.Manual;
      Location = new(-10000, -10000);
      ShowInTaskbar = false;
    }
  }
  /// <summary>
  /// Builds the same 1/2/4 modifier mask as the key handler, taken from the current keyboard state.
  /// </summary>
  private static int Modifiers() => ((Control.ModifierKeys & Keys.Control) != 0 ? 1 : 0) | ((Control.ModifierKeys & Keys.Alt) != 0 ? 2 : 0) | ((Control.ModifierKeys & Keys.Shift) != 0 ? 4 : 0);
  private void Choose(int key, int mods)
  {
    capturing = false;
    // A new candidate always needs a fresh tick, so Save stays disabled until the user confirms
    // again.
    confirmed.Checked = false;
    try { candidate = TalkBinding.Capture(key, mods); selected.Text = "New talk key: " + candidate.Name; capture.Text = candidate.Name; }
    catch { candidate = null; selected.Text = "New talk key: invalid choice"; capture.Text = "Choose a non-modifier key or side mouse button"; }
    UpdateSave();
  }
  private void UpdateSave()
  {
    string? conflict = null;
    // The map is read fresh on each call. A read failure counts as a conflict, so Save stays
    // disabled when the game keys can't be checked.
    try { if (candidate is not null) conflict = keys.CurrentMap().Conflict(candidate); } catch { conflict = "unreadable key map"; }
    warning.Text = conflict is null ? "Some game shortcuts may not be listed.\nConfirm this key is free before saving." : "The game already uses this key. Choose another key or chord.";
    save.Enabled = candidate is not null && confirmed.Checked && conflict is null;
  }
  /// <summary>
  /// Forms need an STA thread, so the checks run on a dedicated one. The caller waits up to ten
  /// seconds, gets any failure wrapped, and otherwise receives the number of passed checks.
  /// </summary>
  public static int SelfTest(TalkKeys keys)
  {
    int count = 0;
    void Check(bool test) { if (!test) throw new Exception("Voice key dialog fixture failed"); count++; }
    Exception? failure = null;
    Thread thread = new(() => { try {
      Application.EnableVisualStyles();
      keys.Save(null, false);
      using TalkKeyDialog dialog = new(keys, true);
      dialog.Show(); Application.DoEvents();
      Check(!dialog.save.Enabled);
      Check(dialog.Controls.OfType<Label>().Any(x => x.Text == "Current talk key: unassigned"));
      // Choosing 0x41 clears the tick, so Save enables only after the box is ticked again.
      dialog.Choose(0x41, 0); Check(!dialog.save.Enabled);
      dialog.confirmed.Checked = true; Check(dialog.save.Enabled);
      // In the map that the TalkKeys self-test supplies, the game binds 0x42 (66). Save therefore
      // stays off even when the box is ticked.
      dialog.Choose(0x42, 0);
      dialog.confirmed.Checked = true;
      Check(!dialog.save.Enabled);
      dialog.Choose(0x41, 0);
      dialog.confirmed.Checked = true;
      using Bitmap preview = new(dialog.Width, dialog.Height);
      dialog.DrawToBitmap(preview, new(0, 0, preview.Width, preview.Height));
      Check(preview.Width > 500 && preview.Height > 350);
      string? output = Environment.GetEnvironmentVariable("WELTARIO_TEST_PREVIEW");
      // When the variable names a path, the preview is written there as PNG. CreateNew throws
      // rather than overwrite an existing file.
      if (!string.IsNullOrEmpty(output)) { using FileStream file = new(Path.GetFullPath(output), FileMode.CreateNew); preview.Save(file, System.Drawing.Imaging.ImageFormat.Png); }
      // Calls the protected OnClick through reflection to raise the Click handlers without a real
      // click.
      typeof(Button).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(dialog.save, [EventArgs.Empty]);
      Check(keys.Current == new TalkBinding(0x41, 0));
      dialog.Dispose();
      using TalkKeyDialog cleanup = new(keys);
      Button clear = cleanup.Controls.OfType<Button>().Single(x => x.Text == "Clear binding");
      typeof(Button).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(clear, [EventArgs.Empty]);
      Check(keys.Current is null && !keys.Ready);
    }
    catch (Exception ex) { failure = ex; } });
    thread.IsBackground = true; thread.SetApartmentState(ApartmentState.STA); thread.Start();
    if (!thread.Join(10000)) throw new TimeoutException("Voice key dialog fixture timed out");
    if (failure is not null) throw new Exception("Voice key dialog fixture failed", failure);
    return count;
  }
}

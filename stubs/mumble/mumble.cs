// Stand-in for the Mumble client, mumble.exe: takes --config <profile> <mumble URL>, marks the
// profile as not cleanly closed while it runs, shows one main window with its state, connects over
// TCP to the URL's host and port and serves RPC on the pipe Mumble, printing each request.
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

static class Mumble
{
  static readonly HashSet<string> flags = [];
  static TcpClient? server;
  static string href = "";
  [STAThread]
  static int Main(string[] args)
  {
    if (args is not ["--config", var profile, var link]) { Console.Error.WriteLine("Usage: mumble.exe --config <profile> <mumble URL>"); return 2; }
    Uri url = new(link);
    // The href names the user without the password, as Mumble reports its connection.
    href = new UriBuilder(url) { Password = "" }.Uri.AbsoluteUri;
    Flag(profile, false);
    using Form form = new();
    form.FormClosed += (_, _) => Flag(profile, true);
    try { server = new TcpClient(url.Host, url.Port); } catch (SocketException) { }
    Show(form);
    new Thread(() => Serve(form)) { IsBackground = true }.Start();
    Application.Run(form);
    return 0;
  }
  static void Flag(string profile, bool clean)
  {
    JsonObject json = JsonNode.Parse(File.ReadAllBytes(profile))!.AsObject();
    json["mumble_has_quit_normally"] = clean;
    File.WriteAllText(profile, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
  }
  /// <summary>
  /// The window's title shows the state: the server and channel, the connection and the flags set
  /// over RPC.
  /// </summary>
  static void Show(Form form) => form.Text = "Mumble - " + href + (server?.Connected == true ? " - connected" : " - not connected") + string.Concat(flags.Order().Select(x => ", " + x));
  static void Serve(Form form)
  {
    while (true)
    {
      using NamedPipeServerStream pipe = new("Mumble", PipeDirection.InOut, 1);
      pipe.WaitForConnection();
      try
      {
        XElement request = Receive(pipe);
        Console.WriteLine(request.ToString(SaveOptions.DisableFormatting));
        XElement reply = new("reply", new XElement("succeeded", "true"));
        if (request.Name == "url") { if (server?.Connected == true) reply.Add(new XElement("href", href)); }
        else if (request.Name == "self" && request.Elements().SingleOrDefault()?.Name.LocalName is "mute" or "unmute" or "deaf" or "undeaf" or "starttalking" or "stoptalking")
        {
          string action = request.Elements().Single().Name.LocalName;
          string on = action switch { "unmute" => "mute", "undeaf" => "deaf", "stoptalking" => "starttalking", _ => action };
          if (action == on) flags.Add(on); else flags.Remove(on);
          form.BeginInvoke(() => Show(form));
        }
        else reply = new("reply", new XElement("succeeded", "false"));
        pipe.Write(Encoding.UTF8.GetBytes(reply.ToString(SaveOptions.DisableFormatting)));
        pipe.WaitForPipeDrain();
      }
      catch (IOException) { }
    }
  }
  static XElement Receive(PipeStream pipe)
  {
    using MemoryStream request = new();
    byte[] chunk = new byte[4096];
    while (true)
    {
      int read = pipe.Read(chunk);
      if (read == 0) throw new IOException("The RPC client closed the pipe.");
      request.Write(chunk, 0, read);
      try { return XElement.Parse(Encoding.UTF8.GetString(request.ToArray())); } catch (XmlException) { }
    }
  }
}

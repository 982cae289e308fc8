using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The real RadioUI window in a folder of the tests' own, with the worker stand-in built into it.
/// </summary>
sealed class Radio : IDisposable
{
  internal const string Key = "0123456789abcdef0123456789abcdef";
  internal static readonly string Root;
  internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  static readonly string WorkerPath;
  static readonly Type Window;
  internal readonly Form Form;

  static Radio()
  {
    // RadioUI's paths are static fields: the folder is set before its type is first touched.
    string home = Path.Combine(Path.GetTempPath(), "radio-tests-" + Guid.NewGuid().ToString("N"));
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    Root = Path.Combine(home, "ATLAS Radio");
    WorkerPath = Path.Combine(Root, "atlas-radio-client.exe");
    Directory.CreateDirectory(Root);
    string top = AppDomain.CurrentDomain.BaseDirectory;
    while (!Directory.Exists(Path.Combine(top, "stubs"))) top = Path.GetDirectoryName(top.TrimEnd('/'));
    using (Process gcc = Process.Start(new ProcessStartInfo("gcc", "-O2 -o \"" + WorkerPath + "\" \"" + Path.Combine(top, "stubs", "atlas-radio-client.c") + "\"") { UseShellExecute = false }))
      gcc.WaitForExit();
    Window = Type.GetType("RadioUI, RadioUI", true);
  }

  /// <summary>A new window (not the preview) over an empty folder that holds only the worker.</summary>
  internal Radio(bool show = true)
  {
    foreach (string file in Directory.GetFiles(Root)) if (file != WorkerPath) File.Delete(file);
    Form = (Form)Activator.CreateInstance(Window, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { false }, null);
    if (show) Form.Show();
  }

  internal void Connect(string server)
  {
    Field<TextBox>("code").Text = Code(server, Key);
    Click("Connect");
  }

  /// <summary>Connected, with dcs.json reporting unit 42, once the window shows CONNECTED.</summary>
  internal static Radio InAircraft()
  {
    Radio radio = new Radio();
    radio.Connect("atlas.example.test:9098");
    Write("dcs.json", new Dictionary<string, object> { { "aircraft", "Viper 1-1" }, { "unit_id", 42 } });
    Assert.True(WaitFor(() => radio.Text("state") == "CONNECTED"));
    return radio;
  }

  internal static string PathOf(string name) { return Path.Combine(Root, name); }
  internal static void Write(string name, object value) { File.WriteAllText(PathOf(name), Json.Serialize(value)); }
  internal static Dictionary<string, object> Read(string name) { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(PathOf(name))); }
  internal static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }

  internal static string Code(string server, string key)
  {
    string payload = Json.Serialize(new Dictionary<string, object> { { "v", 1 }, { "s", server }, { "k", key } });
    return "ATLAS1-" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
  }

  internal T Field<T>(string name) { return (T)Window.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }
  internal void Call(string name) { Window.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, null); }
  internal string Text(string label) { return Field<Control>(label).Text; }

  internal void Click(string button)
  {
    Form.Controls.OfType<Button>().First(item => item.Text == button).PerformClick();
  }

  /// <summary>Clicks the button and returns the text of the MessageBox that it shows, answered OK.</summary>
  internal string ClickForMessage(string button)
  {
    string message = null;
    using (When(box => { message = MessageOf(box); Answer(box, DialogResult.OK); })) Click(button);
    return message;
  }

  /// <summary>Pumps the window's messages until the condition holds, for at most the given seconds.</summary>
  internal static bool WaitFor(Func<bool> condition, int seconds = 15)
  {
    Stopwatch clock = Stopwatch.StartNew();
    while (!condition())
    {
      if (clock.Elapsed.TotalSeconds > seconds) return false;
      Application.DoEvents(); Thread.Sleep(50);
    }
    return true;
  }

  /// <summary>
  /// Acts on the next form that opens above those open now, from inside that form's own modal loop.
  /// </summary>
  internal static System.Windows.Forms.Timer When(Action<Form> act)
  {
    int open = Application.OpenForms.Count;
    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
    timer.Tick += delegate
    {
      if (Application.OpenForms.Count <= open || !Application.OpenForms[Application.OpenForms.Count - 1].Visible) return;
      timer.Stop(); timer.Dispose();
      act(Application.OpenForms[Application.OpenForms.Count - 1]);
    };
    timer.Start();
    return timer;
  }

  /// <summary>Mono's MessageBoxForm draws its message itself and keeps it in a private field.</summary>
  internal static string MessageOf(Form box)
  {
    return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
  }

  internal static void Answer(Form box, DialogResult answer)
  {
    box.DialogResult = answer; box.Close();
  }

  internal static T Find<T>(Control parent) where T : Control
  {
    return parent.Controls.OfType<T>().First();
  }

  /// <summary>The running stand-in workers started from the tests' folder.</summary>
  internal static List<Process> Workers()
  {
    return Process.GetProcessesByName("atlas-radio-client").Where(process =>
    {
      try { return process.MainModule.FileName == WorkerPath; } catch { return false; }
    }).ToList();
  }

  public void Dispose()
  {
    if (!Form.IsDisposed) Call("Quit");
    Form.Dispose();
    foreach (Process worker in Workers()) { worker.Kill(); worker.WaitForExit(); }
  }
}

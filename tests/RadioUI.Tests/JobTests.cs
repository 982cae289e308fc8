using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>One short test a job of ../shared/NOTES.md, through the real window.</summary>
public class JobTests
{
  [Fact]
  public void StartShowsReadyToConnect()
  {
    // WaitFor pumps window messages for up to 15 seconds, so the label can be set after the form
    // is shown.
    using (Radio radio = new Radio())
      Assert.True(Radio.WaitFor(() => radio.Text("state") == "READY TO CONNECT"));
  }

  [Fact]
  public void ConnectSavesTheCodeAndStartsTheWorker()
  {
    using (Radio radio = new Radio())
    {
      // Connect builds a code from the server and Radio.Key, puts it in the private "code" box and
      // clicks Connect.
      radio.Connect("atlas.example.test:9098");
      // This is read before any message pumping, so it is the state set by the click itself, not a
      // worker report.
      Assert.Equal("RECONNECTING", radio.Text("state"));
      Dictionary<string, object> config = Radio.Read("config.json");
      Assert.Equal("atlas.example.test:9098", config["server"]);
      Assert.Equal(Radio.Key, config["pairing_key"]);
      Assert.Equal(false, config["paused"]);
      // The waiting state only appears after the worker has run and messages are pumped.
      Assert.True(Radio.WaitFor(() => radio.Text("state") == "SERVER SAVED / WAITING FOR DCS"));
      Assert.Equal("Server: atlas.example.test:9098", radio.Text("actualServer"));
    }
  }

  [Fact]
  public void AdvancedAddressIsConfirmedAndSaved()
  {
    using (Radio radio = new Radio())
    {
      radio.Connect("atlas.example.test:9098");
      radio.Click("Disconnect");
      string refused = null;
      // The callback is queued before the click at the Advanced button; it runs from a timer
      // inside the dialog's own modal loop.
      Radio.When(dialog =>
      {
        TextBox endpoint = Radio.Find<TextBox>(dialog);
        Button use = Radio.Find<Button>(dialog);
        // The address with a scheme must be refused while the dialog stays open, so its Label can
        // still be read before the bare host:port is tried.
        endpoint.Text = "https://moved.example.test:9099"; use.PerformClick();
        refused = Radio.Find<Label>(dialog).Text;
        endpoint.Text = "moved.example.test:9099"; use.PerformClick();
      });
      radio.Click("Advanced");
      Assert.StartsWith("Enter a hostname or IP", refused);
      Assert.Equal("moved.example.test:9099", radio.Field<TextBox>("address").Text);
      // ClickForMessage answers the confirmation with OK, so the new address is saved.
      Assert.Contains("SAME server at a new address", radio.ClickForMessage("Connect"));
      Dictionary<string, object> config = Radio.Read("config.json");
      Assert.Equal("moved.example.test:9099", config["server"]);
      Assert.Equal(false, config["paused"]);
      Assert.True(Radio.WaitFor(() => radio.Text("actualServer") == "Server: moved.example.test:9099"));
    }
  }

  [Fact]
  public void DisconnectPausesAndShowsTheWorkersReport()
  {
    using (Radio radio = new Radio())
    {
      radio.Connect("atlas.example.test:9098");
      // The worker must report first, so that the DISCONNECTED checked below follows the pause
      // rather than preceding the first report.
      Assert.True(Radio.WaitFor(() => radio.Text("state") == "SERVER SAVED / WAITING FOR DCS"));
      radio.Click("Disconnect");
      Assert.Equal(true, Radio.Read("config.json")["paused"]);
      Assert.Equal("DISCONNECTING", radio.Text("state"));
      Assert.True(Radio.WaitFor(() => radio.Text("state") == "DISCONNECTED"));
      // Once disconnected, the detail line must carry no retry text.
      Assert.DoesNotContain("Retrying", radio.Text("detail"));
    }
  }

  [Fact]
  public void StatusViewShowsTheWorkersReport()
  {
    using (Radio radio = new Radio())
    {
      radio.Connect("atlas.example.test:9098");
      // unit_id 42 matches the route status written next, and last_command is shown in words at
      // the end of the test.
      Radio.Write("dcs.json", new Dictionary<string, object> { { "aircraft", "Viper 1-1" }, { "unit_id", 42 }, { "dtc_detail", "DTC read: 2 routes." }, { "last_command", "TANKER_READY_PRECONTACT" }, { "command_ok", true }, { "command_detail", "sent to DCS" }, { "command_at", 5 } });
      // The timestamp is one second ahead of the test's clock; the assertions require the status
      // to still be shown.
      Radio.Write("route-load-status.json", new Dictionary<string, object> { { "updated", Radio.Now() + 1 }, { "unit_id", 42 }, { "state", "PREPARED" }, { "detail", "route 1 ready" } });
      Assert.True(Radio.WaitFor(() => radio.Text("state") == "CONNECTED"));
      Assert.Equal("Reconnect", radio.Field<Button>("connectButton").Text);
      Assert.Equal("Aircraft: Viper 1-1 · DCS unit 42", radio.Text("aircraft"));
      Assert.Equal("DTC read: 2 routes.", radio.Text("dtcDetail"));
      Assert.Equal("PREPARED — route 1 ready", radio.Text("routeLoadDetail"));
      // The underscored command name appears as "READY PRECONTACT", followed by the detail and a
      // hint.
      Assert.Equal("READY PRECONTACT — sent to DCS. Await the tanker's response.", radio.Text("lastCommand"));
    }
  }

  [Fact]
  public void StoppedWorkerIsStartedAgainAndExitKillsIt()
  {
    using (Radio radio = new Radio())
    {
      radio.Connect("atlas.example.test:9098");
      Assert.True(Radio.WaitFor(() => Radio.Workers().Count == 1));
      // WaitForExit makes the count drop to zero, so the wait below passes only once the window
      // has started a new worker.
      foreach (Process worker in Radio.Workers()) { worker.Kill(); worker.WaitForExit(); }
      Assert.True(Radio.WaitFor(() => Radio.Workers().Count == 1));
      Tray(radio, "Exit Radio (disconnect)");
      Assert.Empty(Radio.Workers());
    }
  }

  [Fact]
  public void OpenLogsStartsExplorerWithTheFolder()
  {
    // A unique temp folder holds a fake explorer.exe; its script writes its arguments to the
    // "seen" file.
    string bin = Path.Combine(Path.GetTempPath(), "explorer-" + Guid.NewGuid().ToString("N")), seen = Path.Combine(bin, "seen");
    Directory.CreateDirectory(bin);
    File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$*\" > \"" + seen + "\"\n");
    Process.Start("chmod", "+x \"" + Path.Combine(bin, "explorer.exe") + "\"").WaitForExit();
    // Prepending the folder to PATH makes the window's explorer launch run the script; the change
    // lasts for the rest of the test process.
    Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
    using (Radio radio = new Radio())
    {
      radio.Click("Open logs");
      // The script must receive exactly the data folder Root as its argument.
      Assert.True(Radio.WaitFor(() => File.Exists(seen) && File.ReadAllText(seen).Trim() == Radio.Root));
    }
  }

  [Fact]
  public void IfrPlanWritesTheChosenRoute()
  {
    using (Radio radio = Radio.InAircraft())
    {
      // Plan A is route index 4 and Plan B is 7, both for unit 42 with bridge session "b1".
      Radio.Write("dtc-flight-plan.json", RuleTests.Plan(42, "d1"));
      // Entry 2 must map to Plan B, because route 7 is checked below.
      Radio.When(dialog => { Radio.Find<ComboBox>(dialog).SelectedIndex = 2; Radio.Find<Button>(dialog).PerformClick(); });
      radio.Click("IFR plan (backup)");
      Dictionary<string, object> selection = Radio.Read("dtc-selection.json");
      Assert.Equal("d1", selection["digest"]);
      Assert.Equal(7, selection["route"]);
      Assert.Equal(42, selection["unit_id"]);
      Assert.Equal("b1", selection["bridge_session"]);
    }
  }

  [Fact]
  public void PrepareRouteWritesTheRequestAfterConfirmation()
  {
    using (Radio radio = new Radio())
    {
      // A 64-character lowercase binding; RuleTests shows that the uppercase form is refused.
      string binding = new string('a', 64);
      RuleTests.RouteStatus(Radio.Now(), binding);
      Assert.Contains("Prepare now?", radio.ClickForMessage("Prepare route (backup)"));
      Dictionary<string, object> request = Radio.Read("route-load-request.json");
      Assert.Equal(binding, request["binding"]);
      Assert.Equal("prepare", request["action"]);
    }
  }

  [Fact]
  public void PreparedRouteDetailsShowsTheMapping()
  {
    using (Radio radio = new Radio())
    {
      // The status names route r1, and the receipt for r1 has slot 2 and one waypoint.
      RuleTests.Receipt("r1");
      string mapping = null;
      Radio.When(dialog => { mapping = Radio.Find<TextBox>(dialog).Text; dialog.Close(); });
      radio.Click("Prepared route details");
      // slot_index 2 and the waypoint's names and index must appear in the mapping text.
      Assert.Contains("native DTC route 2", mapping);
      Assert.Contains("ALPHA -> WP1 (1)", mapping);
    }
  }

  /// <summary>
  /// The item is matched by exact text; First throws if the tray menu has no such entry.
  /// </summary>
  static void Tray(Radio radio, string item)
  {
    radio.Field<NotifyIcon>("tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(entry => entry.Text == item).PerformClick();
  }

  [Fact]
  public void CloseHidesAndTheTrayMenuShowsAndExits()
  {
    using (Radio radio = new Radio())
    {
      // Closing only hides the form, so it stays undisposed and the tray can show it again.
      radio.Form.Close();
      Assert.False(radio.Form.IsDisposed);
      Assert.False(radio.Form.Visible);
      Tray(radio, "Open ATLAS Radio");
      Assert.True(radio.Form.Visible);
      Tray(radio, "Exit Radio (disconnect)");
      // After Exit the form is disposed, so Radio.Dispose skips calling Quit.
      Assert.True(radio.Form.IsDisposed);
    }
  }
}

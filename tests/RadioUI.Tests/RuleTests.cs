/*
 * Checks the rules the jobs rest on, mostly refusals, through the same Radio window. Plan,
 * RouteStatus and Receipt write fixture JSON into Radio.Root and are also used by JobTests. The
 * refusal tests read each refusal through a message box. Each then checks that the refused action
 * left no file change behind. The status tests build the window unshown and call RefreshStatus
 * directly, so no timing is involved.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

/// <summary>The rules that the jobs rest on, grouped.</summary>
public class RuleTests
{
  /// <summary>
  /// The plan has fixed sessions "b1" and "t1" and two routes: Plan A at index 4 and Plan B at
  /// index 7.
  /// </summary>
  internal static Dictionary<string, object> Plan(int unit, string digest)
  {
    return new Dictionary<string, object> { { "unit_id", unit }, { "digest", digest }, { "bridge_session", "b1" }, { "transport_session", "t1" },
      { "routes", new[] { new Dictionary<string, object> { { "name", "Plan A" }, { "index", 4 } }, new Dictionary<string, object> { { "name", "Plan B" }, { "index", 7 } } } } };
  }

  /// <summary>
  /// The caller picks the timestamp, so one helper covers both fresh and stale status.
  /// </summary>
  internal static void RouteStatus(long updated, string binding)
  {
    Radio.Write("route-load-status.json", new Dictionary<string, object> { { "updated", updated }, { "available", true }, { "binding", binding }, { "detail", "ready" } });
  }

  /// <summary>
  /// The status always names route r1, so only Receipt("r1") matches it.
  /// </summary>
  internal static void Receipt(string route)
  {
    Radio.Write("route-load-status.json", new Dictionary<string, object> { { "state", "PREPARED" }, { "route_id", "r1" } });
    Radio.Write("route-load-receipt.json", new Dictionary<string, object> { { "route_id", route }, { "slot_index", 2 },
      { "waypoints", new[] { new Dictionary<string, object> { { "source_name", "ALPHA" }, { "cockpit_label", "WP1" }, { "native_index", 1 } } } } });
  }

  [Fact]
  public void BadCodesShowTheirMessageAndLeaveTheConfig()
  {
    using (Radio radio = new Radio())
    {
      // The config text is captured after writing, so each refusal can be checked byte for byte.
      Radio.Write("config.json", new Dictionary<string, object> { { "server", "old.example.test:9098" }, { "pairing_key", Radio.Key } });
      string before = File.ReadAllText(Radio.PathOf("config.json"));
      // Four refusal cases: a code whose first seven characters are swapped for "ATLAS2-", a key
      // that is not hex, port 70000 (above 65535), and a valid code padded with 8192 spaces.
      string[,] cases = {
        { "ATLAS2-" + Radio.Code("new.example.test:9098", Radio.Key).Substring(7), "Paste the complete ATLAS onboarding code" },
        { Radio.Code("new.example.test:9098", "not-hex"), "The onboarding code has an invalid server" },
        { Radio.Code("new.example.test:70000", Radio.Key), "The onboarding code has an invalid server" },
        { Radio.Code("new.example.test:9098", Radio.Key) + new string(' ', 8192), "The connection code is incomplete or too long" } };
      for (int index = 0; index < cases.GetLength(0); index++)
      {
        radio.Field<System.Windows.Forms.TextBox>("code").Text = cases[index, 0];
        Assert.StartsWith(cases[index, 1], radio.ClickForMessage("Connect"));
        // A refused code must not rewrite config.json.
        Assert.Equal(before, File.ReadAllText(Radio.PathOf("config.json")));
      }
    }
  }

  [Fact]
  public void SecondCodeKeepsLocalSettingsAndTakesTheNewServer()
  {
    using (Radio radio = new Radio())
    {
      // The old config has a different key, is paused and holds two local settings.
      Radio.Write("config.json", new Dictionary<string, object> { { "server", "old.example.test:9098" }, { "pairing_key", new string('b', 32) }, { "dcs_listen", "127.0.0.1:12345" }, { "srs_config_file", "global.cfg" }, { "paused", true } });
      radio.Connect("new.example.test:9098");
      Dictionary<string, object> config = Radio.Read("config.json");
      Assert.Equal("new.example.test:9098", config["server"]);
      Assert.Equal(Radio.Key, config["pairing_key"]);
      Assert.Equal("127.0.0.1:12345", config["dcs_listen"]);
      Assert.Equal("global.cfg", config["srs_config_file"]);
      // The new code replaces server and key and clears paused, while dcs_listen and
      // srs_config_file survive.
      Assert.Equal(false, config["paused"]);
    }
  }

  [Fact]
  public void StaleOrFutureStatusShowsNotRunning()
  {
    using (Radio radio = new Radio(false))
    {
      Radio.Write("config.json", new Dictionary<string, object> { { "server", "atlas.example.test:9098" } });
      // Age 0 is current, 10 is ten seconds old and -60 is a minute in the future; only age 0
      // shows the waiting text.
      foreach (long age in new long[] { 0, 10, -60 })
      {
        Radio.Write("status.json", new Dictionary<string, object> { { "updated", Radio.Now() - age }, { "state", "WAITING_DCS" } });
        radio.Call("RefreshStatus");
        Assert.Equal(age == 0 ? "SERVER SAVED / WAITING FOR DCS" : "NOT RUNNING / STATUS UNAVAILABLE", radio.Text("state"));
      }
    }
  }

  [Fact]
  public void IntercomResultShowsOnlyWhenNewer()
  {
    using (Radio radio = new Radio(false))
    {
      Radio.Write("config.json", new Dictionary<string, object> { { "server", "atlas.example.test:9098" } });
      // Against command_at 10: intercom_at 20 is newer and replaces the command line, while 5 is
      // older and leaves the command shown.
      foreach (int intercomAt in new[] { 5, 20 })
      {
        Radio.Write("status.json", new Dictionary<string, object> { { "updated", Radio.Now() }, { "state", "CONNECTED" }, { "last_command", "JESTER_EXECUTE" }, { "command_ok", true }, { "command_detail", "sent" }, { "command_at", 10 },
          { "intercom_at", intercomAt }, { "intercom_detail", "Jester heard you" }, { "intercom_ok", true } });
        radio.Call("RefreshStatus");
        Assert.Equal(intercomAt > 10 ? "INTERCOM — Jester heard you" : "JESTER EXECUTE — sent. Sent to Jester; DCS controls his reply.", radio.Text("lastCommand"));
      }
    }
  }

  [Fact]
  public void IfrPlanRefusesAnotherUnitOrAChangedPlan()
  {
    using (Radio radio = Radio.InAircraft())
    {
      // Unit 43 differs from the unit 42 reported by InAircraft, so the dialog never opens.
      Radio.Write("dtc-flight-plan.json", Plan(43, "d1"));
      Assert.StartsWith("No readable DTC navigation", radio.ClickForMessage("IFR plan (backup)"));
      Radio.Write("dtc-flight-plan.json", Plan(42, "d1"));
      string refused = null;
      Radio.When(dialog =>
      {
        // The plan changes to digest d2 while the dialog is open, after it was loaded as d1.
        Radio.Write("dtc-flight-plan.json", Plan(42, "d2"));
        // This is registered inside the dialog callback, so it waits for the message box that
        // opens above the dialog.
        Radio.When(box => { refused = Radio.MessageOf(box); Radio.Answer(box, System.Windows.Forms.DialogResult.OK); });
        Radio.Find<System.Windows.Forms.ComboBox>(dialog).SelectedIndex = 1;
        Radio.Find<System.Windows.Forms.Button>(dialog).PerformClick();
      });
      radio.Click("IFR plan (backup)");
      Assert.StartsWith("The DTC or Radio session changed", refused);
      // The refused choice must not create a selection file.
      Assert.False(File.Exists(Radio.PathOf("dtc-selection.json")));
    }
  }

  [Fact]
  public void PrepareRouteRefusesAStaleStatusOrABadBinding()
  {
    using (Radio radio = new Radio())
    {
      // A status updated ten seconds ago is treated as stale.
      RouteStatus(Radio.Now() - 10, new string('a', 64));
      Assert.StartsWith("Preparation is unavailable", radio.ClickForMessage("Prepare route (backup)"));
      // Same length but uppercase, so the binding is refused.
      RouteStatus(Radio.Now(), new string('A', 64));
      Assert.StartsWith("Radio session changed", radio.ClickForMessage("Prepare route (backup)"));
      // Neither refusal may write a request.
      Assert.False(File.Exists(Radio.PathOf("route-load-request.json")));
    }
  }

  [Fact]
  public void PreparedRouteDetailsRefusesAnotherRoute()
  {
    using (Radio radio = new Radio())
    {
      // The receipt is for r2 while the status names r1.
      Receipt("r2");
      Assert.StartsWith("That preparation belongs to an old or unconfirmed route", radio.ClickForMessage("Prepared route details"));
    }
  }
}

/*
 * Stores a connection settings file, launches and watches a separate worker process, and shows
 * that worker's progress by polling JSON files the worker writes into a per-user folder. A pasted
 * connection code is decoded, merged with the saved settings and written atomically. A one-second
 * timer then restarts the worker when it is missing and reloads status.json into the labels. The
 * backup flight-plan and route buttons exchange further request and receipt files in the same
 * folder rather than calling the worker directly. Raw HID input is decoded in the window procedure
 * to capture a controller button and track whether it is held. A named mutex allows one window per
 * session, and a later launch only signals that window to show itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class RadioUI : Form
{
  /// <summary>
  /// Window message ids from the Raw Input API; WndProc dispatches on these two.
  /// </summary>
  const int WM_INPUT = 255;
  const int WM_INPUT_DEVICE_CHANGE = 254;
  /// <summary>
  /// Command codes and status values passed to the Raw Input and HID parser calls. HidP results are
  /// compared with HIDP_STATUS_SUCCESS after a cast to int.
  /// </summary>
  const uint RID_INPUT = 0x10000003;
  const uint RIDI_PREPARSEDDATA = 0x20000005;
  const uint RIDI_DEVICENAME = 0x20000007;
  const uint RIDEV_PAGEONLY = 32;
  const uint RIDEV_INPUTSINK = 256;
  const uint RIDEV_DEVNOTIFY = 8192;
  const uint RIM_TYPEHID = 2;
  const uint HIDP_STATUS_SUCCESS = 0x00110000;
  /// <summary>
  /// Named auto-reset event shared across launches. A second instance sets it, and the first
  /// instance's timer consumes it to bring its window forward.
  /// </summary>
  static EventWaitHandle ShowRequest;
  [DllImport("user32.dll", SetLastError = true)] static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);
  [DllImport("user32.dll", SetLastError = true)] static extern uint GetRawInputData(IntPtr input, uint command, IntPtr data, ref uint size, uint headerSize);
  /// <summary>
  /// The device-info call is imported twice. This overload passes a raw buffer, for size queries
  /// and preparsed data, while the next one fills a StringBuilder with the device path text.
  /// </summary>
  [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW", SetLastError = true)] static extern uint GetRawInputDeviceInfoPtr(IntPtr device, uint command, IntPtr data, ref uint size);
  [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW", SetLastError = true, CharSet = CharSet.Unicode)] static extern uint GetRawInputDeviceInfoText(IntPtr device, uint command, StringBuilder data, ref uint size);
  /// <summary>
  /// HidP_GetUsagesEx fills usages with the usage/page pairs that are on in one report and writes
  /// their count back into usageLength.
  /// </summary>
  [DllImport("hid.dll")] static extern int HidP_GetUsagesEx(int reportType, ushort linkCollection, [In, Out] USAGE_AND_PAGE[] usages, ref uint usageLength, IntPtr preparsedData, [In] byte[] report, uint reportLength);

  readonly Color Navy = Color.FromArgb(19, 39, 58), Blue = Color.FromArgb(43, 122, 229);
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  /// <summary>
  /// Every file that the UI and the worker exchange lives under this folder in the user's local
  /// application data.
  /// </summary>
  static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ATLAS Radio");
  static readonly string ConfigPath = Path.Combine(Root, "config.json");
  static readonly string WorkerPath = Path.Combine(Root, "atlas-radio-client.exe");
  Label state, detail, aircraft, actualServer, lastCommand, dtcDetail, routeLoadDetail;
  TextBox address, code;
  ComboBox intercomPTT;
  ComboBox microphoneChoice;
  /// <summary>
  /// Set only by the settings-file picker.
  /// </summary>
  string srsConfigFile = "";
  NotifyIcon tray;
  System.Windows.Forms.Timer timer;
  Dictionary<string, object> config;
  /// <summary>
  /// Current controller binding: hotasKind is "rawinput" (uses hidPath, hidName and hidUsage),
  /// "joystick" (uses joystickId and joystickButton) or empty for none.
  /// </summary>
  int joystickId = -1, joystickButton = 0; string hotasKind = "", hidPath = "", hidName = ""; int hidUsage = 0;
  Label intercomNotice;
  Button connectButton;
  /// <summary>
  /// Unix-second deadline. MaintainWorker does nothing before it, which spaces worker checks five
  /// seconds apart even though the timer ticks every second.
  /// </summary>
  long nextWorkerCheck;
  /// <summary>
  /// Counts start attempts inside the 60-second window that begins at restartWindow.
  /// </summary>
  int workerRestarts;
  long restartWindow;
  /// <summary>
  /// Set while the bound raw-input button is held, and reset when it is released or its device is
  /// removed.
  /// </summary>
  EventWaitHandle intercomPTTEvent;
  /// <summary>
  /// bindingRawInput is true only while the bind dialog is open; during that time HandleRawInput
  /// captures the next newly pressed button.
  /// </summary>
  bool rawInputReady, bindingRawInput;
  /// <summary>
  /// Suppresses PersistIntercomBinding while the saved settings are being loaded, so loading cannot
  /// write the file back.
  /// </summary>
  bool loadingBinding;
  Form bindingDialog;
  /// <summary>
  /// Lets FormClosing really close instead of hiding to the tray; it is set by Quit and by the
  /// render path in Main.
  /// </summary>
  bool exiting;
  /// <summary>
  /// Cache keyed by Raw Input device handle. Each entry owns unmanaged preparsed data, which is
  /// freed when the device is removed or the form closes.
  /// </summary>
  readonly Dictionary<IntPtr, RawDevice> rawDevices = new Dictionary<IntPtr, RawDevice>();
  /// <summary>
  /// Last set of pressed button usages per device path, compared case-insensitively. It is used to
  /// tell a new press from a button that is still held.
  /// </summary>
  readonly Dictionary<string, HashSet<int>> rawButtonState = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Layout handed to joyGetPosEx; dwSize must be filled in before the call.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct JOYINFOEX
  {
    public uint dwSize,dwFlags,dwXpos,dwYpos,dwZpos,dwRpos,dwUpos,dwVpos,dwButtons,dwButtonNumber,dwPOV,dwReserved1,dwReserved2;
  }
  [StructLayout(LayoutKind.Sequential)] struct RAWINPUTDEVICE { public ushort UsagePage, Usage; public uint Flags; public IntPtr Target; }
  [StructLayout(LayoutKind.Sequential)] struct RAWINPUTHEADER { public uint Type, Size; public IntPtr Device, WParam; }
  [StructLayout(LayoutKind.Sequential)] struct USAGE_AND_PAGE { public ushort Usage, UsagePage; }
  [DllImport("winmm.dll")] static extern uint joyGetNumDevs();
  [DllImport("winmm.dll")] static extern uint joyGetPosEx(uint id, ref JOYINFOEX info);
  /// <summary>
  /// Returns the button bitmask reported for joystick id, or 0 when joyGetPosEx returns a nonzero
  /// error, so a failed read looks the same as no buttons pressed.
  /// </summary>
  static uint JoystickButtons(int id)
  {
    JOYINFOEX info = new JOYINFOEX(); info.dwSize = (uint)Marshal.SizeOf(typeof(JOYINFOEX)); info.dwFlags = 0x80;
    if(joyGetPosEx((uint)id, ref info) != 0) return 0; return info.dwButtons;
  }
  /// <summary>
  /// Seconds since the Unix epoch in UTC; the timestamps in the status files are compared against
  /// this value.
  /// </summary>
  static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970,1,1)).TotalSeconds; }
  /// <summary>
  /// A null dictionary, a missing key and a null value all give "", so callers compare text without
  /// null checks. Booleans come back as "True" or "False" through Convert.ToString.
  /// </summary>
  static string TextValue(Dictionary<string,object> value, string key) {object item;return value != null && value.TryGetValue(key,out item) && item != null ? Convert.ToString(item) : "";}
  /// <summary>
  /// Opens with ReadWrite and Delete sharing so the file can be read while another process writes
  /// or replaces it. Missing files and malformed JSON throw to the caller.
  /// </summary>
  static Dictionary<string,object> Read(string path) {using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))using(StreamReader reader=new StreamReader(stream)) return Json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());}
  static bool Endpoint(string value)
  {
    // Accepts only host:port, with no scheme or path. The pattern allows up to five digits, so the
    // range check is what rejects values such as 0 or 99999.
    Match match=Regex.Match(value,@"^(?<host>[A-Za-z0-9][A-Za-z0-9.\-]*):(?<port>\d{1,5})$");
    int port; return match.Success && int.TryParse(match.Groups["port"].Value,out port) && port>0 && port<=65535;
  }
  static Dictionary<string,object> Decode(string value)
  {
    // Null input or more than 8192 characters is rejected before any regex work; this is the same
    // limit as the text box MaxLength.
    if(value==null || value.Length>8192) throw new Exception("The connection code is incomplete or too long. Copy a fresh code from the host.");
    // All whitespace is stripped first, so a code wrapped across lines still matches the
    // prefix-and-alphabet pattern.
    string code=Regex.Replace(value,@"\s",""); if(!Regex.IsMatch(code,"^ATLAS1-[A-Za-z0-9_\\-]+$")) throw new Exception("Paste the complete ATLAS onboarding code from the server owner.");
    // Drops the 7-character prefix and maps URL-safe base64 back to standard base64. Padding
    // rounds the length up to a multiple of four: a 10-character payload gives (10+3)/4*4 = 12, so
    // two '=' are added.
    string payload=code.Substring(7).Replace('-','+').Replace('_','/'); payload=payload.PadRight((payload.Length+3)/4*4,'=');
    Dictionary<string,object> connection;
    // Any base64 or JSON failure is reported as the same generic message.
    try {connection=Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));}
    catch {throw new Exception("The onboarding code is incomplete or invalid.");}
    string server=TextValue(connection,"s"), secret=TextValue(connection,"k");
    // The version must read "1" (a numeric 1 also converts to that text), the server must pass
    // Endpoint, and the key must be 32 to 128 hex digits.
    if(TextValue(connection,"v")!="1" || !Endpoint(server) || !Regex.IsMatch(secret,@"\A[0-9a-fA-F]{32,128}\z")) throw new Exception("The onboarding code has an invalid server address or authorization key.");
    // Defaults for a first connection. MergeConnection uses each of these only where the saved
    // settings lack that key.
    return new Dictionary<string,object>{{"server",server},{"pairing_key",secret},{"dcs_listen","127.0.0.1:49180"},{"dcs_send","127.0.0.1:49181"},{"intercom_ptt_kind","disabled"},{"intercom_ptt_vk",-1},{"intercom_joystick_id",-1},{"intercom_joystick_button",0},{"intercom_hid_path",""},{"intercom_hid_name",""},{"intercom_hid_usage",0},{"paused",false}};
  }
  static Dictionary<string,object> MergeConnection(Dictionary<string,object> previous, Dictionary<string,object> connection)
  {
    // Works on a copy, so the caller's dictionary is untouched; a null previous starts from empty.
    Dictionary<string,object> next = previous==null ? new Dictionary<string,object>() : new Dictionary<string,object>(previous);
    foreach(KeyValuePair<string,object> item in connection) if(!next.ContainsKey(item.Key)) next[item.Key]=item.Value;
    // Server, key and paused always come from the new code, so connecting again resumes a
    // disconnected worker while every other saved key survives, as the self-test checks.
    next["server"]=connection["server"]; next["pairing_key"]=connection["pairing_key"]; next["paused"]=false;
    return next;
  }
  void Save(Dictionary<string,object> value)
  {
    // Writes to a uniquely named temp file beside the config and then swaps it in, so a reader
    // never sees a half-written file. File.Replace needs an existing target, hence Move on the
    // first save.
    Directory.CreateDirectory(Root); string temp=ConfigPath+"."+Guid.NewGuid().ToString("N")+".tmp";
    // The config field changes only after the swap succeeds, and the finally block removes the
    // temp file if the write or the swap threw.
    try {File.WriteAllText(temp,Json.Serialize(value),new UTF8Encoding(false)); if(File.Exists(ConfigPath)) File.Replace(temp,ConfigPath,null); else File.Move(temp,ConfigPath); config=value;}
    finally {if(File.Exists(temp)) File.Delete(temp);}
  }
  Label LabelAt(string text,int x,int y,int width,int height,float size,bool bold){
    Label label=new Label{Text=text,Left=x,Top=y,Width=width,Height=height,ForeColor=Color.FromArgb(211,225,239),Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular)}; Controls.Add(label); return label;
  }
  Button ButtonAt(string text,int x,int y,int width,Action action){
    Button button=new Button{Text=text,Left=x,Top=y,Width=width,Height=39,BackColor=Blue,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand}; button.FlatAppearance.BorderSize=0;
    // Any exception from a button's action becomes a warning box, so the action methods report
    // user mistakes simply by throwing.
    button.Click+=delegate{try{action();}catch(Exception error){MessageBox.Show(this,error.Message,"ATLAS Radio",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}; Controls.Add(button); return button;
  }
  TextBox Input(int y,bool secret){TextBox box=new TextBox{Left=28,Top=y,Width=700,Height=30,Font=new Font("Segoe UI",11F),BackColor=Color.FromArgb(33,59,80),ForeColor=Color.White,BorderStyle=BorderStyle.FixedSingle,UseSystemPasswordChar=secret,MaxLength=8192};Controls.Add(box);return box;}
  /// <summary>
  /// preview is fixed at construction. startedAt holds the Unix second of the last worker launch
  /// and is used for the STARTING grace period.
  /// </summary>
  readonly bool preview; long startedAt;
  RadioUI(bool isPreview)
  {
    preview=isPreview;
    Text="ATLAS Radio"; ClientSize=new Size(756,890); BackColor=Navy; Font=new Font("Segoe UI",10F); FormBorderStyle=FormBorderStyle.FixedSingle; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen;
    try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
    LabelAt("ATLAS  /  RADIO",28,22,700,38,23,true).ForeColor=Color.White;
    LabelAt("One code. Your server remembered. Your existing SRS controls.",30,65,700,25,10,false);
    state=LabelAt("STARTING",28,110,700,35,19,true);detail=LabelAt("Checking the local Radio client...",30,154,700,48,10,false);
    actualServer=LabelAt("Server: —",30,206,700,25,10,false);aircraft=LabelAt("Aircraft: waiting for DCS",30,234,700,25,10,false);
    LabelAt("CONNECT TO A SERVER",28,281,700,24,10,true);LabelAt("Paste the host's connection code. No separate address or password.",28,309,700,23,10,false);
    // The address box is hidden but still holds the saved server, which Advanced edits and Connect
    // reads when no code is pasted.
    code=Input(335,true);address=Input(402,false);address.Visible=false;
    connectButton=ButtonAt("Connect",28,384,180,Connect);AcceptButton=connectButton;ButtonAt("Disconnect",220,384,150,Disconnect);
    ButtonAt("Advanced",382,384,140,AdvancedConnection);ButtonAt("Open logs",534,384,140,delegate{Directory.CreateDirectory(Root);Process.Start("explorer.exe",Root);});
    LabelAt("YOUR VOICE CONTROLS",28,449,700,23,10,true);
    intercomPTT=new ComboBox{Left=382,Top=496,Width=225,Height=32,DropDownStyle=ComboBoxStyle.DropDownList,BackColor=Color.FromArgb(33,59,80),ForeColor=Color.White};
    // Item order matters. Index 0 is the HOTAS entry whose text is replaced once a button is
    // bound, indexes 1 to 4 are the key choices that SetPTT maps from key codes, and index 5 is
    // Disabled.
    intercomPTT.Items.AddRange(new object[]{"HOTAS button: not bound","Right Ctrl (legacy)","Right Alt (legacy)","F12 (legacy)","Caps Lock (legacy)","Disabled"}); intercomPTT.SelectedIndex=5;
    intercomPTT.Visible=false;
    LabelAt("ATC and AAR: your normal SRS radio PTT.\nJester and ATLAS IFR: your SRS Intercom HOTAS button. SRS handles your microphone.",28,480,700,46,10,false);
    intercomNotice=LabelAt("Radio reconnects automatically. You can open DCS before or after Radio.",28,534,700,28,9F,false);
    microphoneChoice=new ComboBox{Left=266,Top=588,Width=462,Height=32,DropDownStyle=ComboBoxStyle.DropDownList,BackColor=Color.FromArgb(33,59,80),ForeColor=Color.White};
    microphoneChoice.Items.Add(new MicrophoneChoice{Id="srs",Name="Use SRS microphone (automatic)"}); microphoneChoice.Items.Add(new MicrophoneChoice{Id="default",Name="Windows default microphone"}); microphoneChoice.SelectedIndex=0;
    microphoneChoice.Visible=false;
    LabelAt("LAST COMMAND",28,576,700,23,10,true);lastCommand=LabelAt("No command recorded yet.",28,605,700,48,10,false);
    ButtonAt("IFR plan (backup)",28,665,185,ChooseDTC);
    dtcDetail=LabelAt("Voice: ATLAS, use flight plan two. Or: ATLAS, use ATLAS assigned routing. The button is a manual backup.",225,665,503,80,10,false);
    ButtonAt("Prepare route (backup)",28,764,220,PrepareAcceptedRoute);ButtonAt("Prepared route details",28,814,220,ShowPreparedRoute);routeLoadDetail=LabelAt("Voice: ATLAS, prepare my cleared route. Check: ATLAS, route status. Park, open the native DTC editor, complete readback, then speak. Apply/load with DCS after PREPARED.",267,761,461,102,9,false);
    // Preview fills fixed sample text and returns before config, tray and timer are created, so
    // those fields stay null. RefreshStatus, MaintainWorker and PrepareAcceptedRoute return early
    // in preview for that reason.
    if(preview)
    {
      state.Text="CONNECTED"; state.ForeColor=Color.FromArgb(50,213,149); detail.Text="Preview — authenticated with ATLAS. Ready for voice commands through SRS.";
      actualServer.Text="Server: atlas.example.test:9098"; address.Text="atlas.example.test:9098"; aircraft.Text="Aircraft: Viper 1-1 · DCS unit 42"; lastCommand.Text="Ready pre-contact — sent to DCS. Await the tanker's response.";
      return;
    }
    loadingBinding=true;
    // A missing or unreadable config leaves an empty dictionary rather than failing startup.
    try{config=Read(ConfigPath);address.Text=TextValue(config,"server");}
    catch{config=new Dictionary<string,object>();}
    loadingBinding=false;
    tray=new NotifyIcon{Icon=Icon,Visible=true,Text="ATLAS Radio"};
    ContextMenuStrip menu=new ContextMenuStrip();
    menu.Items.Add("Open ATLAS Radio",null,delegate{Reveal();});menu.Items.Add("Exit Radio (disconnect)",null,delegate{Quit();});tray.ContextMenuStrip=menu;tray.DoubleClick+=delegate{Reveal();};
    // Each one-second tick first consumes a show request, then may restart the worker, then
    // reloads the status labels.
    timer=new System.Windows.Forms.Timer{Interval=1000};timer.Tick+=delegate
    {
      // WaitOne(0) does not block. Because the event is auto-reset, a successful wait also clears
      // it, so one signal reveals the window once.
      if(ShowRequest!=null && ShowRequest.WaitOne(0)) Reveal();
      MaintainWorker(); RefreshStatus();
    };timer.Start();
    Shown+=delegate{StartWorker();RefreshStatus();};
    // The close box only hides the window to the tray. Any other close, or one after exiting is
    // set, stops the timer, removes the tray icon and frees the raw-device memory.
    FormClosing+=delegate(object sender,FormClosingEventArgs args){if(!exiting && args.CloseReason==CloseReason.UserClosing){args.Cancel=true;Hide();return;}timer.Stop();tray.Dispose();ReleaseRawDevices();if(intercomPTTEvent!=null)intercomPTTEvent.Dispose();};
  }
  /// <summary>
  /// Only changes address.Text after validating it; nothing is written to disk until Connect runs.
  /// </summary>
  void AdvancedConnection()
  {
    using(Form dialog=new Form{Text="Radio connection details",ClientSize=new Size(520,190),BackColor=Navy,ForeColor=Color.White,Font=Font,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false})
    {
      Label help=new Label{Text="Only change this when the SAME server moves. For a different server, paste its new connection code in the main window.",Left=20,Top=18,Width=480,Height=48};dialog.Controls.Add(help);
      TextBox endpoint=new TextBox{Text=address.Text,Left=20,Top=76,Width=480};dialog.Controls.Add(endpoint);
      Button save=new Button{Text="Use address",Left=340,Top=128,Width=160,Height=36};dialog.Controls.Add(save);
      save.Click+=delegate{if(!Endpoint(endpoint.Text.Trim())){help.Text="Enter a hostname or IP followed by a port (1–65535).";return;}address.Text=endpoint.Text.Trim();dialog.Close();};
      dialog.ShowDialog(this);
    }
  }
  void MaintainWorker()
  {
    // Both the deadline and the skip-if-preview check come before any process lookup, so at most
    // one lookup happens every five seconds.
    if(preview || Now() < nextWorkerCheck) return; nextWorkerCheck=Now()+5;
    // Without a config there is no server to connect to, so no worker is launched.
    if(!File.Exists(ConfigPath)) return;
    // Finding the worker running resets the counter, so the limit only applies to starts that keep
    // failing.
    using(Process worker=RunningWorker()) if(worker!=null){workerRestarts=0;return;}
    // restartWindow starts at 0, so the first check opens a new window. After three attempts
    // within 60 seconds, further starts wait until 60 seconds after that window began.
    if(Now()-restartWindow>60) {restartWindow=Now();workerRestarts=0;}
    // Post-increment allows attempts while the count is 0, 1 or 2.
    if(workerRestarts++<3)
    {
      try{StartWorker();}catch{detail.Text="Radio could not start. Open logs or run Radio Setup to repair it.";}
    }
  }
  /// <summary>
  /// Asks the worker executable to list microphones as JSON and adds them after the two built-in
  /// entries. It then selects the saved id case-insensitively, defaulting to "srs".
  /// </summary>
  void LoadMicrophones()
  {
    if(!File.Exists(WorkerPath)) return;
    using(Process process=Process.Start(new ProcessStartInfo(WorkerPath,"-list-microphones"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardOutput=true}))
    {
      // On a three-second timeout the process is killed and the method returns. Only the built-in
      // entries remain, and the selection step is skipped.
      if(!process.WaitForExit(3000)) {process.Kill();return;}
      List<Dictionary<string,object>> microphones=Json.Deserialize<List<Dictionary<string,object>>>(process.StandardOutput.ReadToEnd());
      foreach(var item in microphones) microphoneChoice.Items.Add(new MicrophoneChoice{Id=TextValue(item,"id"),Name=TextValue(item,"name")});
    }
    string savedMicrophone=TextValue(config,"intercom_microphone"); if(savedMicrophone=="") savedMicrophone="srs";
    bool selected=false; for(int index=0;index<microphoneChoice.Items.Count;index++) if(((MicrophoneChoice)microphoneChoice.Items[index]).Id.Equals(savedMicrophone,StringComparison.OrdinalIgnoreCase)){microphoneChoice.SelectedIndex=index;selected=true;break;}
    // A saved id that is not currently listed is kept as a placeholder entry, so the saved choice
    // still shows.
    if(!selected){microphoneChoice.Items.Add(new MicrophoneChoice{Id=savedMicrophone,Name="Saved microphone (currently disconnected)"});microphoneChoice.SelectedIndex=microphoneChoice.Items.Count-1;}
  }
  /// <summary>
  /// Records the chosen global.cfg path and resets the microphone choice to its first entry before
  /// saving the binding.
  /// </summary>
  void ChooseSRSSettings()
  {
    using(OpenFileDialog dialog=new OpenFileDialog{Title="Choose SRS Client global.cfg",Filter="SRS settings|global.cfg"})
    {
      if(dialog.ShowDialog(this)!=DialogResult.OK) return;
      srsConfigFile=dialog.FileName; microphoneChoice.SelectedIndex=0; PersistIntercomBinding();
    }
  }
  protected override void OnHandleCreated(EventArgs args)
  {
    base.OnHandleCreated(args);
  }
  /// <summary>
  /// Raw input is handled before base processing. A device-change message with wParam 2 (removal)
  /// drops the cached device; arrivals are ignored here because DeviceFor adds devices lazily.
  /// </summary>
  protected override void WndProc(ref Message message)
  {
    if(message.Msg==WM_INPUT) HandleRawInput(message.LParam);
    else if(message.Msg==WM_INPUT_DEVICE_CHANGE && message.WParam.ToInt64()==2) RemoveRawDevice(message.LParam);
    base.WndProc(ref message);
  }
  void RemoveRawDevice(IntPtr handle)
  {
    // Removal frees the device's preparsed memory and forgets its pressed-button state.
    RawDevice device; if(!rawDevices.TryGetValue(handle,out device)) return;
    rawDevices.Remove(handle); rawButtonState.Remove(device.Path); if(device.Preparsed!=IntPtr.Zero) Marshal.FreeHGlobal(device.Preparsed);
    // If the bound controller disappears while its button is held, the event is reset so the held
    // state does not stick.
    if(string.Equals(device.Path,hidPath,StringComparison.OrdinalIgnoreCase) && intercomPTTEvent!=null) intercomPTTEvent.Reset();
  }
  void ReleaseRawDevices()
  {
    // Frees every cached device's unmanaged buffer; this runs when the form really closes.
    foreach(RawDevice device in rawDevices.Values) if(device.Preparsed!=IntPtr.Zero) Marshal.FreeHGlobal(device.Preparsed);
    rawDevices.Clear(); rawButtonState.Clear();
  }
  /// <summary>
  /// Returns the cached entry for a handle. Otherwise it queries the name and preparsed data with
  /// the usual size-then-fill calls and returns null on any failure, so that device's input is
  /// ignored.
  /// </summary>
  RawDevice DeviceFor(IntPtr handle)
  {
    RawDevice existing; if(rawDevices.TryGetValue(handle,out existing)) return existing;
    // uint.MaxValue is the API's error return. For the name, the size comes back in characters,
    // and fewer than 2 means there is no usable path.
    uint nameLength=0; if(GetRawInputDeviceInfoPtr(handle,RIDI_DEVICENAME,IntPtr.Zero,ref nameLength)==uint.MaxValue || nameLength<2) return null;
    StringBuilder name=new StringBuilder((int)nameLength);
    if(GetRawInputDeviceInfoText(handle,RIDI_DEVICENAME,name,ref nameLength)==uint.MaxValue) return null;
    // The preparsed-data size is in bytes and sizes the unmanaged buffer below.
    uint preparsedLength=0; if(GetRawInputDeviceInfoPtr(handle,RIDI_PREPARSEDDATA,IntPtr.Zero,ref preparsedLength)==uint.MaxValue || preparsedLength==0) return null;
    IntPtr preparsed=Marshal.AllocHGlobal((int)preparsedLength);
    // The buffer is freed on failure so that returning null leaks nothing.
    if(GetRawInputDeviceInfoPtr(handle,RIDI_PREPARSEDDATA,preparsed,ref preparsedLength)==uint.MaxValue) {Marshal.FreeHGlobal(preparsed);return null;}
    string rawName=name.ToString(); string displayName=rawName;
    // The display name is reduced to vendor and product ids when present: a path containing
    // VID_12ab&PID_34cd becomes "HID VID_12AB PID_34CD". Otherwise the full path is shown.
    Match ids=Regex.Match(rawName,@"VID_([0-9A-F]{4}).*PID_([0-9A-F]{4})",RegexOptions.IgnoreCase);
    if(ids.Success) displayName="HID VID_"+ids.Groups[1].Value.ToUpperInvariant()+" PID_"+ids.Groups[2].Value.ToUpperInvariant();
    // From here the cache owns the preparsed buffer, and later reports from the handle reuse it.
    RawDevice device=new RawDevice{Path=rawName,Name=displayName,Preparsed=preparsed}; rawDevices[handle]=device;
    return device;
  }
  HashSet<int> Buttons(RawDevice device,byte[] report)
  {
    // Room for 512 usages. count goes in as the capacity and comes back as the number actually
    // filled.
    HashSet<int> result=new HashSet<int>(); USAGE_AND_PAGE[] usages=new USAGE_AND_PAGE[512]; uint count=(uint)usages.Length;
    // Report type 0 asks the parser for input-report usages. A non-success status returns an empty
    // set, which reads as every button released.
    int status=HidP_GetUsagesEx(0,0,usages,ref count,device.Preparsed,report,(uint)report.Length);
    if(status!=(int)HIDP_STATUS_SUCCESS) return result;
    // Keeps only usage page 0x09, the HID Button page, so each result is a button number.
    for(int index=0;index<count;index++) if(usages[index].UsagePage==0x09 && usages[index].Usage>0) result.Add(usages[index].Usage);
    return result;
  }
  void HandleRawInput(IntPtr input)
  {
    uint size=0; uint header=(uint)Marshal.SizeOf(typeof(RAWINPUTHEADER));
    // The first call, with a null buffer, only reports the size. Anything smaller than the header
    // plus the two 4-byte HID count fields carries no report.
    if(GetRawInputData(input,RID_INPUT,IntPtr.Zero,ref size,header)!=0 || size<header+8) return;
    IntPtr buffer=Marshal.AllocHGlobal((int)size);
    try
    {
      if(GetRawInputData(input,RID_INPUT,buffer,ref size,header)==uint.MaxValue) return;
      RAWINPUTHEADER head=(RAWINPUTHEADER)Marshal.PtrToStructure(buffer,typeof(RAWINPUTHEADER));
      // Keyboard and mouse input is skipped; only HID devices are decoded.
      if(head.Type!=RIM_TYPEHID) return;
      RawDevice device=DeviceFor(head.Device); if(device==null) return;
      // After the header come the per-report size, the report count, and then that many reports
      // back to back. The caps bound each copy to 4096 bytes and the loop to 64 reports.
      int reportSize=Marshal.ReadInt32(buffer,(int)header), reportCount=Marshal.ReadInt32(buffer,(int)header+4);
      if(reportSize<=0 || reportCount<=0 || reportSize>4096 || reportCount>64) return;
      for(int reportIndex=0;reportIndex<reportCount;reportIndex++)
      {
        // Report offset example: with a 24-byte header on 64-bit and reportSize 16, report 0
        // starts at 32 and report 1 at 48.
        byte[] report=new byte[reportSize]; Marshal.Copy(IntPtr.Add(buffer,(int)header+8+reportIndex*reportSize),report,0,reportSize);
        // A device with no stored set is treated as having nothing held.
        HashSet<int> pressed=Buttons(device,report); HashSet<int> previous; if(!rawButtonState.TryGetValue(device.Path,out previous)) previous=new HashSet<int>();
        // Only a usage missing from the previous report counts, so a button already held when the
        // dialog opened cannot bind. The first new press is captured and closes the dialog with
        // OK.
        if(bindingRawInput) foreach(int usage in pressed) if(!previous.Contains(usage)){hidPath=device.Path;hidName=device.Name;hidUsage=usage;hotasKind="rawinput";bindingRawInput=false;if(bindingDialog!=null){bindingDialog.DialogResult=DialogResult.OK;bindingDialog.Close();}break;}
        // Stored before the PTT check, so the next report compares against this one.
        rawButtonState[device.Path]=pressed;
        // The event follows the bound button report by report: it is set while that usage is in
        // the pressed set and reset otherwise.
        if(intercomPTTEvent!=null && hotasKind=="rawinput" && string.Equals(device.Path,hidPath,StringComparison.OrdinalIgnoreCase))
        {
          if(pressed.Contains(hidUsage)) intercomPTTEvent.Set(); else intercomPTTEvent.Reset();
        }
      }
    }
    finally {Marshal.FreeHGlobal(buffer);}
  }
  void UpdateIntercomNotice()
  {
    // Shows the same fixed notice whatever the binding; the null check covers calls made before
    // the label exists.
    if(intercomNotice==null) return;
    intercomNotice.Text="Use SRS Intercom and address Jester. No separate ATLAS microphone or binding.";
    intercomNotice.ForeColor=Color.Gold;
  }
  void PersistIntercomBinding()
  {
    // Skipped in preview, while loading, and before any config exists, because there is no file to
    // update.
    if(preview || loadingBinding || !File.Exists(ConfigPath)) return;
    try
    {
      // Re-reads the file rather than using the config field, so keys written since loading are
      // kept.
      Dictionary<string,object> next=Read(ConfigPath);
      WritePTT(next);
      Save(next);
    }
    catch(Exception error)
    {
      MessageBox.Show(this,"Intercom binding could not be saved: "+error.Message,"ATLAS Radio",MessageBoxButtons.OK,MessageBoxIcon.Warning);
    }
  }
  bool IntercomConfigured()
  {
    // Entries 1 to 4 count as configured as they are. Entry 0 counts only with a complete
    // raw-input or joystick binding.
    int choice=intercomPTT.SelectedIndex; if(choice>=1 && choice<=4) return true;
    return choice==0 && ((hotasKind=="rawinput" && !string.IsNullOrWhiteSpace(hidPath) && hidUsage>0) || (hotasKind=="joystick" && joystickId>=0 && joystickButton>0));
  }
  /// <summary>
  /// Fills the binding fields and the combo from saved settings. It tries a raw-input binding, then
  /// a joystick binding, and otherwise falls back to Disabled or a key choice.
  /// </summary>
  void SetPTT(Dictionary<string,object> value)
  {
    string kind=TextValue(value,"intercom_ptt_kind");
    // int.TryParse writes hidUsage even when later conditions fail; the fallback below clears it.
    if(kind=="rawinput" && int.TryParse(TextValue(value,"intercom_hid_usage"),out hidUsage) && hidUsage>0 && !string.IsNullOrWhiteSpace(TextValue(value,"intercom_hid_path")))
    {
      hidPath=TextValue(value,"intercom_hid_path");hidName=TextValue(value,"intercom_hid_name");if(string.IsNullOrWhiteSpace(hidName))hidName="HID controller";hotasKind="rawinput";
      intercomPTT.Items[0]=hidName+" · button "+hidUsage;intercomPTT.SelectedIndex=0;UpdateIntercomNotice();return;
    }
    // Joystick ids 0 to 15 and buttons 1 to 32 are accepted, and the id is shown one-based as
    // "HOTAS id+1".
    if(kind=="joystick" && int.TryParse(TextValue(value,"intercom_joystick_id"),out joystickId) && int.TryParse(TextValue(value,"intercom_joystick_button"),out joystickButton) && joystickId>=0 && joystickId<16 && joystickButton>=1 && joystickButton<=32)
    {hotasKind="joystick";intercomPTT.Items[0]="HOTAS "+(joystickId+1)+" · button "+joystickButton;intercomPTT.SelectedIndex=0;UpdateIntercomNotice();return;}
    hotasKind="";joystickId=-1;joystickButton=0;hidPath=hidName="";hidUsage=0;
    if(kind=="disabled") {intercomPTT.SelectedIndex=5;UpdateIntercomNotice();return;}
    // A missing or unparsable key code defaults to the first known code, which selects entry 1.
    int vk; if(!int.TryParse(TextValue(value,"intercom_ptt_vk"),out vk)) vk=0xA3;
    // The position in known plus one gives the combo index: a code at position 2 selects entry 3,
    // and an unknown code selects entry 1.
    int[] known={0xA3,0xA5,0x7B,0x14}; int index=Array.IndexOf(known,vk);
    intercomPTT.SelectedIndex=index<0?1:index+1;
    UpdateIntercomNotice();
  }
  void WritePTT(Dictionary<string,object> next)
  {
    // Whatever the combo shows, this writes PTT kind "disabled" with key -1 and sets the voice
    // transport to "srs-intercom". It runs before both the Connect save and the binding save.
    next["intercom_ptt_kind"]="disabled"; next["intercom_ptt_vk"]=-1;
    next["jester_voice_transport"]="srs-intercom";
  }
  void BindHotas()
  {
    if(!rawInputReady) throw new Exception("Windows Raw Input is unavailable. Reconnect the controller and restart ATLAS Radio.");
    // The dialog stays modal while HandleRawInput watches reports; HandleRawInput closes it with
    // OK once a new press is captured.
    using(Form dialog=new Form{Text="Bind Jester Intercom",ClientSize=new Size(460,150),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false,BackColor=Navy,ForeColor=Color.White})
    {
      bindingDialog=dialog;
      bindingRawInput=true;
      Label label=new Label{Text="Press any button on the HOTAS, throttle, button box, or other controller you want to use for Jester.",Left=20,Top=24,Width=420,Height=45,ForeColor=Color.White};dialog.Controls.Add(label);
      Button cancel=new Button{Text="Cancel",Left=170,Top=92,Width=120,Height=34,DialogResult=DialogResult.Cancel};dialog.Controls.Add(cancel);dialog.CancelButton=cancel;
      // The capture flags are cleared as soon as the dialog returns, whatever the result, so later
      // reports cannot rebind.
      DialogResult answer=dialog.ShowDialog(this);bindingRawInput=false;bindingDialog=null;
      // Cancel, or a capture without a path or usage, returns without saving.
      if(answer!=DialogResult.OK || string.IsNullOrWhiteSpace(hidPath) || hidUsage<1) return;
    }
    // Clears any joystick binding so the raw-input binding is the only one kept.
    joystickId=-1;joystickButton=0;hotasKind="rawinput";
    intercomPTT.Items[0]=hidName+" · button "+hidUsage;intercomPTT.SelectedIndex=0;PersistIntercomBinding();UpdateIntercomNotice();
  }
  void Reveal()
  {
    // Show alone does not restore a minimized window, so the state is reset before activating.
    Show();WindowState=FormWindowState.Normal;Activate();BringToFront();
  }
  Process RunningWorker()
  {
    // Matches by process name and then by full executable path, so a same-named process elsewhere
    // is ignored. The match is returned undisposed for the caller's using block, and the others
    // are disposed here.
    foreach(Process process in Process.GetProcessesByName("atlas-radio-client"))
    {
      // MainModule can throw for processes this user cannot inspect; those are skipped.
      try{if(String.Equals(process.MainModule.FileName,WorkerPath,StringComparison.OrdinalIgnoreCase)) return process;}catch{}
      process.Dispose();
    }
    return null;
  }
  void StartWorker()
  {
    // Without a config the worker is not started and the labels ask for a code instead.
    if(!File.Exists(ConfigPath)){state.Text="READY TO CONNECT";detail.Text="Paste the host's connection code once and click Connect.";return;}
    using(Process worker=RunningWorker()) if(worker!=null) return;
    if(!File.Exists(WorkerPath)){detail.Text="Radio worker is missing. Run ATLAS Radio Setup to repair the installation.";return;}
    // The config path is quoted so a folder containing spaces survives as one argument; the
    // working directory is the shared folder.
    Process.Start(new ProcessStartInfo(WorkerPath,"-config \""+ConfigPath+"\"")
    {UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=Root});
    startedAt=Now();
  }
  void Connect()
  {
    Dictionary<string,object> next;
    if(!String.IsNullOrWhiteSpace(code.Text))
    {
      // The previous config is read best effort so local settings carry into the merge; a missing
      // file gives null and only the code's defaults.
      Dictionary<string,object> previous=null; try{previous=Read(ConfigPath);}catch{}
      next=MergeConnection(previous,Decode(code.Text));
    }
    else
    {
      // The address-only route needs an existing config whose key is at least 16 characters.
      try{next=Read(ConfigPath);}catch{throw new Exception("Paste the server owner's onboarding code first.");}
      string draft=address.Text.Trim();
      if(!Endpoint(draft)) throw new Exception("Enter a hostname or IP followed by a port, for example atlas.example.test:9098.");
      if(TextValue(next,"pairing_key").Length<16) throw new Exception("Paste a valid onboarding code first.");
      // A changed address reuses the saved key, so it needs confirmation; Cancel returns before
      // anything is saved.
      if(draft!=TextValue(next,"server") && MessageBox.Show(this,"Use the existing authorization only if this is the SAME server at a new address. For a different server, cancel and paste its onboarding code. Continue?","Change server address",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK) return;
      next["server"]=draft; next["paused"]=false;
    }
    WritePTT(next); Save(next);code.Clear();address.Text=TextValue(next,"server");
    // Zeroing the deadline and the counter lets the next tick check the worker at once with a
    // fresh restart allowance.
    workerRestarts=0; nextWorkerCheck=0;
    state.Text="RECONNECTING";state.ForeColor=Color.Gold;detail.Text="Settings saved. Waiting for the worker to authenticate with the selected server...";
    StartWorker();
  }
  void Disconnect()
  {
    // Only writes paused=true. The label changes right away, and the real state arrives with the
    // next status.json read; a missing config throws into the button's warning box.
    Dictionary<string,object> next=Read(ConfigPath);next["paused"]=true;Save(next);
    state.Text="DISCONNECTING";state.ForeColor=Color.Gold;
  }
  void ChooseDTC()
  {
    try
    {
      // Both files must exist and parse; any failure lands in the outer catch as an information
      // box.
      Dictionary<string,object> view=Read(Path.Combine(Root,"dtc-flight-plan.json")), status=Read(Path.Combine(Root,"status.json"));
      // Proceeds only if the flight-plan file belongs to the same unit as the status, the status
      // reads CONNECTED and a digest is present.
      if(TextValue(view,"unit_id")!=TextValue(status,"unit_id") || TextValue(status,"state")!="CONNECTED" || TextValue(view,"digest")=="")
        throw new Exception("No readable DTC navigation for this aircraft. Apply the DTC in DCS while Radio is running. Without a readable route, request ATLAS-assigned routing.");
      // Serializing and deserializing again converts the loosely typed routes value into a list of
      // dictionaries.
      List<Dictionary<string,object>> routes=Json.Deserialize<List<Dictionary<string,object>>>(Json.Serialize(view["routes"]));
      using(Form dialog=new Form{Text="IFR filed plan · not a clearance",ClientSize=new Size(560,260),BackColor=Navy,ForeColor=Color.White,Font=Font,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false})
      {
        dialog.Controls.Add(new Label{Text="Choose the route you intend to fly. This reads navigation only; it does not load cockpit avionics or approve the route. Multi-plan cartridges need an explicit choice.",Left=20,Top=20,Width=520,Height=70});
        ComboBox choice=new ComboBox{Left=20,Top=110,Width=520,DropDownStyle=ComboBoxStyle.DropDownList};
        // indices runs parallel to the combo items. Slot 0 holds -1 for the assigned route and
        // each later slot holds that route's index, so the selected position maps straight to a
        // route number.
        List<int> indices=new List<int>();
        choice.Items.Add("Use ATLAS-assigned route (ignore DTC)"); indices.Add(-1);
        foreach(var route in routes) {choice.Items.Add(TextValue(route,"name")+" · "+TextValue(route,"index"));indices.Add(Convert.ToInt32(route["index"]));}
        // With exactly one route it is preselected; otherwise nothing is selected and the OK
        // button asks for a choice.
        if(routes.Count==1) choice.SelectedIndex=1; dialog.Controls.Add(choice);
        Button ok=new Button{Text="Use this filed plan",Left=330,Top=183,Width=210,Height=38};dialog.Controls.Add(ok);
        ok.Click+=delegate{try{if(choice.SelectedIndex<0){MessageBox.Show(dialog,"Choose a route first.");return;}
          Dictionary<string,object> current=Read(Path.Combine(Root,"dtc-flight-plan.json"));
          // The file is read again at click time, and any change in digest, unit or either session
          // discards the choice.
          if(TextValue(current,"digest")!=TextValue(view,"digest") || TextValue(current,"unit_id")!=TextValue(view,"unit_id") || TextValue(current,"bridge_session")!=TextValue(view,"bridge_session") || TextValue(current,"transport_session")!=TextValue(view,"transport_session"))
          {MessageBox.Show(dialog,"The DTC or Radio session changed. Reopen the plan picker.");dialog.Close();return;}
          string selectionPath=Path.Combine(Root,"dtc-selection.json"), temp=selectionPath+"."+Guid.NewGuid().ToString("N")+".tmp";
          // The selection is written through a temp file and swap like Save; unit_id is stored as
          // an unsigned integer.
          try {File.WriteAllText(temp,Json.Serialize(new Dictionary<string,object>{{"digest",TextValue(view,"digest")},{"route",indices[choice.SelectedIndex]},{"unit_id",Convert.ToUInt64(view["unit_id"])},{"bridge_session",TextValue(view,"bridge_session")},{"transport_session",TextValue(view,"transport_session")}}),new UTF8Encoding(false));
            if(File.Exists(selectionPath))File.Replace(temp,selectionPath,null);else File.Move(temp,selectionPath);}finally{if(File.Exists(temp))File.Delete(temp);}
          dialog.Close();}catch(Exception error){MessageBox.Show(dialog,error.Message,"IFR flight plan",MessageBoxButtons.OK,MessageBoxIcon.Information);}};
        dialog.ShowDialog(this);
      }
    }
    catch(Exception error){MessageBox.Show(this,error.Message,"IFR flight plan",MessageBoxButtons.OK,MessageBoxIcon.Information);}
  }
  void PrepareAcceptedRoute()
  {
    if(preview)return;
    string statusPath=Path.Combine(Root,"route-load-status.json");
    // The status file is size-capped at 4096 bytes before it is parsed.
    if(!File.Exists(statusPath)||new FileInfo(statusPath).Length>4096)throw new Exception("Connect the updated Radio to an ATLAS server supporting accepted-route preparation first.");
    Dictionary<string,object> status=Read(statusPath);
    long updated;long.TryParse(TextValue(status,"updated"),out updated);
    // Fresh means updated no more than 4 seconds ago and no more than 2 seconds ahead: at Now
    // 1000, 995 is rejected. available is compared with "True" because a JSON boolean converts to
    // that text.
    if(Now()-updated>4||updated>Now()+2||!TextValue(status,"available").Equals("True",StringComparison.OrdinalIgnoreCase))throw new Exception("Preparation is unavailable. Use the updated opt-in loader, connect to ATLAS, and remain stationary on the ground in the F/A-18C or F-14B(U).\n\n"+TextValue(status,"detail"));
    string binding=TextValue(status,"binding");
    // The binding must be exactly 64 lowercase hex characters; anything else is treated as a
    // session change.
    if(!Regex.IsMatch(binding,@"\A[0-9a-f]{64}\z"))throw new Exception("Radio session changed. Please reconnect and try again.");
    if(MessageBox.Show(this,"This retrieves your accepted ATLAS clearance and prepares its navigation points in an EMPTY native DTC route. Open the DCS DTC editor first.\n\nExisting routes will not be overwritten. This does not activate the route in cockpit avionics. You must apply/load the cartridge in DCS and check its waypoints.\n\nPrepare now?","Prepare accepted route · experimental",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)return;
    // Each request gets a new id and a millisecond UTC timestamp; it is written through a temp
    // file and swap like the other files.
    Dictionary<string,object> request=new Dictionary<string,object>{{"id",Guid.NewGuid().ToString("N")},{"binding",binding},{"action","prepare"},{"issued_at_ms",(long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalMilliseconds}};
    string path=Path.Combine(Root,"route-load-request.json"),temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
    try{File.WriteAllText(temp,Json.Serialize(request),new UTF8Encoding(false));if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
    finally{if(File.Exists(temp))File.Delete(temp);}
    routeLoadDetail.Text="Request sent. Waiting for the exact accepted route; nothing is activated automatically.";
  }
  void ShowPreparedRoute()
  {
    string path=Path.Combine(Root,"route-load-receipt.json");
    // The receipt is size-capped at 49152 bytes before parsing.
    if(!File.Exists(path)||new FileInfo(path).Length>49152)throw new Exception("No checked DTC preparation is available yet.");
    Dictionary<string,object> receipt=Read(path),status=Read(Path.Combine(Root,"route-load-status.json"));
    // The receipt is shown only when its route_id is present, equals the status route_id and the
    // status reads PREPARED.
    if(TextValue(receipt,"route_id")!="" && TextValue(receipt,"route_id")==TextValue(status,"route_id") && TextValue(status,"state")=="PREPARED")
    {
      List<Dictionary<string,object>> rows=Json.Deserialize<List<Dictionary<string,object>>>(Json.Serialize(receipt["waypoints"]));
      StringBuilder mapping=new StringBuilder("Prepared in native DTC route "+TextValue(receipt,"slot_index")+". Cockpit activation is NOT verified.\r\nApply/load the cartridge in DCS and check its route.\r\n\r\nATLAS fix -> cockpit label (waypoint slot)\r\n");
      // One line per waypoint: source name -> cockpit label (native slot).
      foreach(Dictionary<string,object> row in rows) mapping.AppendLine(TextValue(row,"source_name")+" -> "+TextValue(row,"cockpit_label")+" ("+TextValue(row,"native_index")+")");
      using(Form dialog=new Form{Text="Prepared DTC waypoint mapping",ClientSize=new Size(610,440),StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false})
      {dialog.Controls.Add(new TextBox{Text=mapping.ToString(),Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Font=new Font("Consolas",10F)});dialog.ShowDialog(this);}
    }
    else throw new Exception("That preparation belongs to an old or unconfirmed route. Prepare the accepted route again.");
  }
  void RefreshStatus()
  {
    if(preview)return;
    // No config means nothing to report, so the labels reset to the connect prompt.
    if(!File.Exists(ConfigPath)){state.Text="READY TO CONNECT";state.ForeColor=Color.FromArgb(211,225,239);detail.Text="Paste the host's connection code once and click Connect.";connectButton.Text="Connect";return;}
    try
    {
      Dictionary<string,object> current=Read(Path.Combine(Root,"status.json"));
      // Status is trusted only from 4 seconds in the past to 5 seconds ahead. At Now 1000, updated
      // 995 is stale, and so is a missing value that parses to 0; both fall to the catch below.
      long updated;long.TryParse(TextValue(current,"updated"),out updated);if(Now()-updated>4 || updated>Now()+5)throw new Exception("stale");
      string rawState=TextValue(current,"state");
      // WAITING_DCS gets its own wording; other states only have underscores turned into spaces.
      // The colour is green only for CONNECTED.
      state.Text=rawState=="WAITING_DCS"?"SERVER SAVED / WAITING FOR DCS":rawState.Replace('_',' ');state.ForeColor=rawState=="CONNECTED"?Color.FromArgb(50,213,149):Color.Gold;
      // The retry hint is added for DISCONNECTED unless the worker's detail contains "by you".
      detail.Text=TextValue(current,"detail")+(rawState=="DISCONNECTED" && !TextValue(current,"detail").Contains("by you")?" Retrying automatically; make sure the host has started ATLAS.":"");
      connectButton.Text=rawState=="CONNECTED"?"Reconnect":"Connect";
      actualServer.Text="Server: "+TextValue(current,"server");
      aircraft.Text=String.IsNullOrEmpty(TextValue(current,"aircraft"))?"Aircraft: waiting for DCS":"Aircraft: "+TextValue(current,"aircraft")+" · DCS unit "+TextValue(current,"unit_id");
      dtcDetail.Text=String.IsNullOrEmpty(TextValue(current,"dtc_detail"))?"Apply your DTC while Radio is running; then say ATLAS, use flight plan two. Or say ATLAS, use ATLAS assigned routing.":TextValue(current,"dtc_detail");
      // A nested try, so a missing or stale route status only changes the route label.
      try
      {
        string rlPath=Path.Combine(Root,"route-load-status.json");
        if(new FileInfo(rlPath).Length>4096) throw new Exception("oversized");
        Dictionary<string,object> route=Read(rlPath);
        long rlUpdated;long.TryParse(TextValue(route,"updated"),out rlUpdated);
        // The route status must also belong to the current unit_id.
        if(Now()-rlUpdated>4 || rlUpdated>Now()+2 || TextValue(route,"unit_id")!=TextValue(current,"unit_id")) throw new Exception("stale");
        routeLoadDetail.Text=TextValue(route,"state")+" — "+TextValue(route,"detail");
      }
      catch(Exception)
      {
        routeLoadDetail.Text="Accepted-route preparation is unavailable. The updated Radio, private IFR server and opt-in DTC loader are required.";
      }
      string command=TextValue(current,"last_command");long commandAt;long.TryParse(TextValue(current,"command_at"),out commandAt);
      long intercomAt;long.TryParse(TextValue(current,"intercom_at"),out intercomAt);
      // An intercom result replaces the last command only when its timestamp is strictly newer and
      // it has detail; equal timestamps favour the command.
      if(intercomAt>commandAt && TextValue(current,"intercom_detail")!="")
      {
        bool ok=TextValue(current,"intercom_ok").Equals("True",StringComparison.OrdinalIgnoreCase);
        lastCommand.Text="INTERCOM — "+TextValue(current,"intercom_detail");
        lastCommand.ForeColor=ok?Color.FromArgb(50,213,149):Color.Salmon;
      }
      else if(command!="")
      {
        bool ok=TextValue(current,"command_ok").Equals("True",StringComparison.OrdinalIgnoreCase);
        // "TANKER_" is removed and underscores become spaces, so TANKER_READY_PRECONTACT shows as
        // "READY PRECONTACT". The advice suffix appears only on success and differs for
        // JESTER_EXECUTE.
        lastCommand.Text=command.Replace("TANKER_","").Replace('_',' ')+" — "+TextValue(current,"command_detail")+(ok?(command=="JESTER_EXECUTE"?". Sent to Jester; DCS controls his reply.":". Await the tanker's response."):"");
        lastCommand.ForeColor=ok?Color.FromArgb(50,213,149):Color.Salmon;
      }
      else {lastCommand.Text="No command recorded for this server yet.";lastCommand.ForeColor=Color.FromArgb(211,225,239);}
      tray.Text="ATLAS Radio · "+state.Text;
    }
    catch
    {
      // Within 5 seconds of the last launch a failure shows as STARTING. startedAt is 0 before any
      // launch, so failures show as not running immediately.
      state.Text=(Now()-startedAt<5)?"STARTING":"NOT RUNNING / STATUS UNAVAILABLE";state.ForeColor=Color.Salmon;
      detail.Text="Radio is restarting automatically. If this persists, open the logs or repair Radio Setup. Your connection code is remembered.";
      actualServer.Text="Server: not confirmed";aircraft.Text="Aircraft: not confirmed";tray.Text="ATLAS Radio · status unavailable";
    }
  }
  void Quit()
  {
    // Killing the worker is best effort. Setting exiting lets FormClosing perform a real close,
    // which ends Application.Run.
    try{using(Process worker=RunningWorker()) if(worker!=null) worker.Kill();}catch{}
    exiting=true;Close();
  }
  /// <summary>
  /// Three modes: --smoke-render draws a preview window to an image file, --self-test checks the
  /// parsing helpers and returns an exit code, and otherwise the single-instance tray app runs.
  /// </summary>
  [STAThread]
  static int Main(string[] args)
  {
    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    if(args.Length>1 && args[0]=="--smoke-render")
    {
      // The preview window is placed far off-screen, excluded from the taskbar, pumped once so it
      // paints, and saved to args[1].
      using(RadioUI form=new RadioUI(true)){form.StartPosition=FormStartPosition.Manual;form.Location=new Point(-12000,-12000);form.ShowInTaskbar=false;form.Show();Application.DoEvents();using(Bitmap image=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(image,new Rectangle(0,0,form.Width,form.Height));image.Save(args[1]);}form.exiting=true;form.Close();}
      return 0;
    }
    // Exit codes: 2 for an Endpoint check, 3 for a decoded server mismatch, 5 for a merge that
    // lost saved keys or stayed paused, 4 for a broken code that was accepted, and 0 for success.
    if(args.Length>0 && args[0]=="--self-test")
    {
      if(!Endpoint("atlas.example.test:9098") || Endpoint("bad:99999") || Endpoint("https://host:9098")) return 2;
      Dictionary<string,object> connection=new Dictionary<string,object>{{"v",1},{"s","example.test:9098"},{"k",new String('a',32)}};
      // Builds a code the way Decode reverses it: UTF-8 JSON, base64 with padding trimmed, then
      // the URL-safe alphabet.
      string code="ATLAS1-"+Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(connection))).TrimEnd('=').Replace('+','-').Replace('/','_');
      if(TextValue(Decode(code),"server")!="example.test:9098") return 3;
      Dictionary<string,object> preserved=new Dictionary<string,object>{{"srs_config_file","example.cfg"},{"dcs_listen","127.0.0.1:12345"},{"paused",true}};
      Dictionary<string,object> merged=MergeConnection(preserved,Decode(code));
      if(TextValue(merged,"srs_config_file")!="example.cfg" || TextValue(merged,"dcs_listen")!="127.0.0.1:12345" || (bool)merged["paused"]) return 5;
      // "ATLAS1-broken" passes the prefix pattern but fails decoding or validation, so Decode must
      // throw for the test to return 0.
      try{Decode("ATLAS1-broken");return 4;}catch{return 0;}
    }
    // Asks for initial ownership of a session-local mutex; created is false when another instance
    // already holds the name.
    bool created;using(Mutex instance=new Mutex(true,@"Local\ATLASRadioUI",out created))
    {
      try {
        ShowRequest=new EventWaitHandle(false,EventResetMode.AutoReset,@"Local\ATLASRadioShow");
        // A second instance only signals the first to show itself and exits with 0.
        if(!created) {ShowRequest.Set();return 0;}
        using(RadioUI form=new RadioUI(false))
        {
          // --minimized anywhere in the arguments hides the window right after it is first shown,
          // leaving only the tray icon.
          if(Array.IndexOf(args,"--minimized")>=0)form.Shown+=delegate{form.Hide();};
          Application.Run(form);
        }
        ShowRequest.Dispose();
      } finally {if(instance!=null)instance.Dispose();}
    }
    return 0;
  }
  /// <summary>
  /// ToString returns Name, so the combo displays the name while Id is what gets matched and saved.
  /// </summary>
  sealed class MicrophoneChoice
  {
    public string Id;
    public string Name;
    public override string ToString(){return Name;}
  }
  /// <summary>
  /// Path is the key for pressed-button state and binding comparisons. Preparsed is unmanaged
  /// memory owned by the device cache.
  /// </summary>
  sealed class RawDevice
  {
    public string Path;
    public string Name;
    public IntPtr Preparsed;
  }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Linq;

static partial class SupportDesktop {
	sealed partial class AgentTray : ApplicationContext {
		private void StartAgent() {
			string baseDir=AppDomain.CurrentDomain.BaseDirectory;
			ProcessStartInfo start=new ProcessStartInfo(Path.Combine(baseDir,"node.exe"),"--use-system-ca \""+Path.Combine(baseDir,"src","agent.mjs")+"\" --config \""+configPath+"\"")
				{UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=baseDir};
			start.EnvironmentVariables["LG_TRAY_UPDATES"]="1";
			start.EnvironmentVariables["LG_TRAY_PID"]=Process.GetCurrentProcess().Id.ToString();
			agent=new Process{StartInfo=start};
			agent.OutputDataReceived+=delegate(object sender,DataReceivedEventArgs e){
				if(e.Data=="LG_STATUS online"){lock(this){connectivity="Online";lastHeartbeat=DateTime.UtcNow;}}
				if(e.Data=="LG_STATUS offline"){lock(this){connectivity="Server unreachable or enrollment rejected";wanIp="";}}
				if(e.Data=="LG_SUPPORT_FAILED"){lock(this){helperStatus="The last support request could not start. Check the signed-in desktop and Windows application control policy.";}}
				if(e.Data=="LG_UPDATE checking"){lock(this){updateStatus="Checking for a signed update...";}}
				if(e.Data=="LG_UPDATE downloading"){lock(this){updateStatus="Downloading and verifying update...";}}
				if(e.Data=="LG_UPDATE installing"){lock(this){updateStatus="Installing verified update...";}}
				if(e.Data=="LG_UPDATE waiting"){lock(this){updateStatus="Verified update ready. Waiting for support or diagnostics to finish.";}}
				if(e.Data=="LG_UPDATE retry"){lock(this){updateStatus="Update check or installation failed. Will retry automatically.";}}
				if(e.Data=="LG_UPDATE current"){lock(this){updateStatus="Current";}}
				if(e.Data!=null&&e.Data.StartsWith("LG_UPDATE_CHECK ",StringComparison.Ordinal)){lock(this){lastChecked=DisplayCheckTime(e.Data.Substring(16));}}
				if(e.Data!=null&&e.Data.StartsWith("LG_LICENSE ",StringComparison.Ordinal)){lock(this){licensingStatus=e.Data.Substring(11);}}
				if(e.Data!=null&&e.Data.StartsWith("LG_WAN ",StringComparison.Ordinal)){System.Net.IPAddress address;lock(this){wanIp=System.Net.IPAddress.TryParse(e.Data.Substring(7),out address)?address.ToString():"";}}
			};
			agent.ErrorDataReceived+=delegate{};
			if(!agent.Start())throw new InvalidOperationException("Could not start the MireVio agent.");
			agent.BeginOutputReadLine();agent.BeginErrorReadLine();
		}
		private static string DisplayCheckTime(string value){
			DateTimeOffset parsed;
			return DateTimeOffset.TryParse(value,out parsed)?parsed.LocalDateTime.ToString("g"):"";
		}
		private AgentStatus Status() {
			string technician=ActiveTechnician();
			lock(this){
				return new AgentStatus{Version=version,RuntimeVersion=runtimeVersion,Connection=connectivity,Server=Field(config,"endpoint"),LicensingStatus=licensingStatus,UpdateStatus=updateStatus,LastUpdateCheck=lastChecked,WanIp=wanIp,Company=Field(config,"supportCompany"),ExportedBy=Field(config,"supportTechnician"),Technician=technician,Attended=AttendedEnabled,Unattended=UnattendedEnabled,SupportIssue=helperStatus,ElevatedDiagnostics=ElevatedDiagnosticStatus(),FileWorkspace=ApprovedFileRoot()??"Not approved (or pre-authorised support is disabled)",SupportManaged=AdminSupportPolicy.Read(DataDirectory)!=null};
			}
		}
		private void RequestUpdate() {
			if(agent==null||agent.HasExited)throw new InvalidOperationException("Agent is stopped");
			File.WriteAllText(Path.Combine(DataDirectory,"update-request"),DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));
			lock(this)updateStatus="Update check requested...";
		}
		private string ElevatedDiagnosticStatus() {
			try {
				Dictionary<string,object> identity=ReadFile(Path.Combine(DataDirectory,"identity.json"));
				Guid id=Guid.ParseExact(Field(identity,"id"),"D");
				using(ServiceController service=new ServiceController("MireVioDiagnostics-"+id.ToString("N"))) {
					string versionPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"MireVio Diagnostics",id.ToString("N")+".json");
					return service.Status+(File.Exists(versionPath)?" | Version "+Field(ReadFile(versionPath),"version"):"")+" | Component update checks every 6 hours";
				}
			}
			catch{return "Not installed. Local administrator approval is required.";}
		}
		private void ConfigureElevated(bool remove) {
			try {
				string setup=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"MireVio-Elevated-Setup.exe");
				if(!File.Exists(setup))throw new IOException("Update the agent before installing elevated diagnostics.");
				Process.Start(new ProcessStartInfo(setup,remove?"--remove":"")
					{UseShellExecute=false});
			}
			catch(Exception ex){MessageBox.Show(ex.Message,"MireVio Elevated Diagnostics",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
		}
		private void ShowInfo() {
			if(window==null||window.IsDisposed){window=new AgentStatusWindow(BrandIcon,Status,delegate(bool enabled){AdminSupportPolicy.RequireUnmanaged(DataDirectory);if(enabled)File.Delete(AttendedPausePath);else File.WriteAllText(AttendedPausePath,"paused");},delegate(bool enabled){SetUnattended(enabled);},RequestUpdate,ConfigureElevated,ConfigureFileAccess,delegate{AdminSupportPolicy.OpenSettings(DataDirectory);});window.Show();}
			if(window.WindowState==FormWindowState.Minimized)window.WindowState=FormWindowState.Normal;
			window.Activate();
		}
		private string ActiveTechnician() {
			try {
				Dictionary<string,object> value=ReadFile(Path.Combine(DataDirectory,"active-support.json"));
				using(Process helper=Process.GetProcessById(Convert.ToInt32(value["processId"])))
					if(!helper.HasExited&&string.Equals(helper.MainModule.FileName,Application.ExecutablePath,StringComparison.OrdinalIgnoreCase))return Field(value,"technician");
			}catch(IOException){}catch(ArgumentException){}catch(InvalidOperationException){}catch(KeyNotFoundException){}catch(System.ComponentModel.Win32Exception){}
			return "";
		}
		protected override void ExitThreadCore() {
			if(window!=null&&!window.IsDisposed)window.Close();
			timer.Stop();timer.Dispose();icon.Visible=false;icon.ContextMenuStrip.Dispose();icon.Dispose();
			if(agent!=null) {try{if(!agent.HasExited)agent.Kill();}catch(InvalidOperationException){}agent.Dispose();}
			base.ExitThreadCore();
		}
	}
	static class NativeInput {
		struct Input { public uint type; public InputData data; }
		[StructLayout(LayoutKind.Explicit)] struct InputData {
			[FieldOffset(0)] public Mouse mouse;
			[FieldOffset(0)] public Keyboard keyboard;
		}
		struct Keyboard { public ushort key,scan;public uint flags,time;public UIntPtr extra; }
		struct Mouse { public int x,y;public uint data,flags,time;public UIntPtr extra; }
		[DllImport("user32.dll")] private static extern uint SendInput(uint count,Input[] input,int size);
		[DllImport("user32.dll")] private static extern bool SetCursorPos(int x,int y);
		[DllImport("user32.dll")] private static extern IntPtr OpenInputDesktop(uint flags,bool inherit,uint access);
		[DllImport("user32.dll")] private static extern bool CloseDesktop(IntPtr desktop);
		[DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern bool GetUserObjectInformation(IntPtr obj,int index,StringBuilder info,int length,out int needed);
		[DllImport("wtsapi32.dll")] private static extern bool WTSQuerySessionInformation(IntPtr server,int sessionId,int informationClass,out IntPtr buffer,out int bytes);
		[DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr buffer);
		internal static bool DefaultDesktop() {
			IntPtr state;int bytes;
			using(Process current=Process.GetCurrentProcess()){
				if(!WTSQuerySessionInformation(IntPtr.Zero,current.SessionId,8,out state,out bytes))return false;}
			try{if(bytes<4||Marshal.ReadInt32(state)!=0)return false;}finally{WTSFreeMemory(state);}
			IntPtr desktop=OpenInputDesktop(0,false,0x0001);
			if(desktop==IntPtr.Zero)return false;
			try{int needed;StringBuilder name=new StringBuilder(256);
						return GetUserObjectInformation(desktop,0x0002,name,512,out needed)&&name.ToString()=="Default";
				}finally{CloseDesktop(desktop);}
		}
		private static void Send(Input down,Input up) { if(SendInput(2,new[]{down,up},Marshal.SizeOf(typeof(Input)))!=2)throw new InvalidOperationException("Windows blocked remote input."); }
		private static readonly HashSet<string> pressed=new HashSet<string>();
		internal static void Click(int x,int y) {
			if(!SetCursorPos(x,y))throw new InvalidOperationException("Windows blocked remote input.");
			Input down=new Input();down.data.mouse.flags=0x0002;Input up=new Input();up.data.mouse.flags=0x0004;Send(down,up);
		}
		internal static void Text(string value) {
			foreach(char character in value) {
				Input down=new Input{type=1},up;
				down.data.keyboard.scan=character;
				down.data.keyboard.flags=0x0004;
				up=down;
				up.data.keyboard.flags=0x0002|0x0004;
				Send(down,up);}
		}
		internal static void Key(ushort key) {
			var down=new Input{type=1};down.data.keyboard.key=key;var up=down;up.data.keyboard.flags=0x0002;Send(down,up);
		}
		internal delegate void DesktopCallback(IntPtr hook,uint code,IntPtr window,int obj,int child,uint thread,uint time);
		[DllImport("user32.dll")] private static extern IntPtr SetWinEventHook(uint min,uint max,IntPtr module,DesktopCallback callback,uint process,uint thread,uint flags);
		[DllImport("user32.dll")] private static extern bool UnhookWinEvent(IntPtr hook);
		internal static IntPtr WatchDesktop(DesktopCallback callback){return SetWinEventHook(0x0020,0x0020,IntPtr.Zero,callback,0,0,0);}
		internal static void StopWatch(IntPtr hook){UnhookWinEvent(hook);}
		[DllImport("user32.dll",SetLastError=true)] internal static extern bool BlockInput(bool block);
		internal static bool Block(bool enabled){return BlockInput(enabled);}
		private static void One(Input input) {
			if(SendInput(1,new[]{input},Marshal.SizeOf(typeof(Input)))!=1)throw new InvalidOperationException("Windows blocked remote input.");
		}
		internal static void Move(int x,int y) {
			Rectangle monitor=SystemInformation.VirtualScreen;Input input=new Input();
			input.data.mouse.x=(int)Math.Round((x-monitor.Left)*65535d/Math.Max(1,monitor.Width-1));
			input.data.mouse.y=(int)Math.Round((y-monitor.Top)*65535d/Math.Max(1,monitor.Height-1));
			input.data.mouse.flags=0x8000|0x4000|0x0001;One(input);
		}
		internal static uint ButtonFlags(string button,bool down){
			if(button=="right")return down?0x0008u:0x0010u;
			if(button=="middle")return down?0x0020u:0x0040u;
			return down?0x0002u:0x0004u;
		}
		internal static void Button(string button,bool down) {Input input=new Input();input.data.mouse.flags=ButtonFlags(button,down);One(input);if(down)pressed.Add(button);else pressed.Remove(button);}
		internal static void Wheel(int delta) {Input input=new Input();input.data.mouse.flags=0x0800;input.data.mouse.data=(uint)delta;One(input);}
		internal static void ReleaseAll() {foreach(string button in new List<string>(pressed))try{Button(button,false);}catch{}pressed.Clear();}
	}
	sealed class SupportFrame { public string jpeg{get;set;} public int width{get;set;} public int height{get;set;} public long revision{get;set;} }
	sealed class AnnotationOverlay : Form {
		private readonly List<Dictionary<string, object>> shapes = new List<Dictionary<string, object>>();
		private long lastRevision = -1;
		internal AnnotationOverlay() {
			FormBorderStyle = FormBorderStyle.None;ShowInTaskbar = false;TopMost = true;BackColor = Color.Magenta;
			TransparencyKey = Color.Magenta;DoubleBuffered = true;
		}
		protected override void WndProc(ref Message message) {
			if(message.Msg == 0x0084) {message.Result = new IntPtr(-1);return;}
		base.WndProc(ref message);
		}
		protected override bool ShowWithoutActivation { get { return true; } }
		protected override CreateParams CreateParams {
			get {CreateParams value = base.CreateParams;value.ExStyle |= 0x20 | 0x8000000;return value;}
		}
		internal void UpdateShapes(Rectangle bounds,System.Collections.IEnumerable entries,long revision) {
			if(Bounds == bounds && lastRevision == revision)return;
			lastRevision = revision;Bounds = bounds;shapes.Clear();
			foreach(object shape in entries)shapes.Add((Dictionary<string,object>)shape);
			if(shapes.Count > 0) {if(!Visible)Show();Invalidate();}else Hide();
		}
		protected override void OnPaint(PaintEventArgs e) {
			base.OnPaint(e);AnnotationPainter.Paint(e.Graphics,new Rectangle(Point.Empty,ClientSize),shapes);
		}
	}
	sealed partial class HostWindow : Form {
		private readonly SessionClient api;private readonly string path;private readonly string who;private readonly Process parent;private readonly bool control;private readonly bool unattended;private readonly bool blockAllowed;
		private readonly CancellationTokenSource life = new CancellationTokenSource();private readonly AnnotationOverlay overlay = new AnnotationOverlay();private readonly System.Windows.Forms.Timer watchdog = new System.Windows.Forms.Timer { Interval = 200 };
		private readonly Label status = new Label { Dock = DockStyle.Top, Height = 72, Padding = new Padding(10) };
		private readonly RichTextBox chat = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = false };
		private readonly TextBox message = new TextBox { Dock = DockStyle.Fill, MaxLength = 2000 };
		private Rectangle bounds = Screen.PrimaryScreen.Bounds;private string selected = "primary";private string quality = "normal";private string blockError = "";private string inputError = "";
		private NativeInput.DesktopCallback desktopCallback;private IntPtr desktopHook;private EventHandler displayChanged;
		private long ack;private long lastContact = Now;private long lastInput = Now;private long blockUntil;private long settingsRevision = -1;private long displayRevision;private int lastMessage;private bool blocked;private bool closing;internal bool Failed;
		private long lastReport;
		private SessionFileWorkspace fileWorkspace;private bool fileDialog;private bool policyWorkspace;
		private ClientChatWindow clientChat;
		internal HostWindow(SessionClient api,string path,Process parent,string who,bool control,bool unattended,bool blockAllowed){
			this.api=api;this.path=path;this.parent=parent;this.who=who;this.control=control;this.unattended=unattended;this.blockAllowed=blockAllowed;
			Text="MireVio - Remote Support Active";Icon=BrandIcon;TopMost=true;Width=600;Height=420;StartPosition=FormStartPosition.CenterScreen;
			Button stop=new Button{Text="Stop sharing",Dock=DockStyle.Bottom,Height=35};stop.Click+=delegate{Close();};
			Panel composer=new Panel{Dock=DockStyle.Bottom,Height=50,Padding=new Padding(4)};
			Button send=new Button{Text="Send",Dock=DockStyle.Right,Width=85};
			composer.Controls.Add(message);composer.Controls.Add(send);
			Button openChat=new Button{Text="Open chat with technician",Dock=DockStyle.Bottom,Height=40};openChat.Click+=delegate{ChatDialog().OpenChat();};
			send.Click+=delegate{SendMessage();};
			message.KeyDown+=delegate(object sender,KeyEventArgs args){if(args.KeyCode==Keys.Enter&&!args.Shift){args.SuppressKeyPress=true;SendMessage();}};
			Controls.Add(chat);Controls.Add(status);Controls.Add(composer);Controls.Add(openChat);Controls.Add(stop);
			watchdog.Tick+=delegate{if(blocked&&Now>blockUntil)ReleaseBlock();if(Now-lastInput>3000)NativeInput.ReleaseAll();if(!CanRun()||Now-lastContact>8000){ReleaseBlock();Close();}};
			Shown+=delegate{watchdog.Start();};FormClosing+=delegate{if(closing)return;closing=true;life.Cancel();watchdog.Stop();ReleaseBlock();NativeInput.ReleaseAll();if(desktopHook!=IntPtr.Zero){NativeInput.StopWatch(desktopHook);desktopHook=IntPtr.Zero;}if(displayChanged!=null)Microsoft.Win32.SystemEvents.DisplaySettingsChanged-=displayChanged;overlay.Close();};
			FormClosed+=delegate{if(clientChat!=null&&!clientChat.IsDisposed){clientChat.EndSession();clientChat.Dispose();}watchdog.Dispose();overlay.Dispose();life.Dispose();};
			RefreshLabel();
			Shown+=async delegate{await Share();};
		}
		private bool CanRun(){return !closing&&!parent.HasExited&&AttendedEnabled&&(!unattended||UnattendedEnabled)&&NativeInput.DefaultDesktop();}
		private void RefreshLabel(){status.Text="Sharing with "+who+(unattended?" - pre-authorised signed-in desktop":"")+"\r\n"+(blocked?"LOCAL INPUT BLOCKED - press Ctrl+Alt+Del to release and stop sharing.":"Local input available. Stop sharing at any time.")+(!string.IsNullOrEmpty(blockError)?" "+blockError:"");}
		private void ReleaseBlock(){if(blocked){NativeInput.Block(false);blocked=false;RefreshLabel();}}
	}
	}

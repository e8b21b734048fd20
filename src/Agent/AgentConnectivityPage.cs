/*
 * Windows Forms tab page that runs network diagnostics on request: ping, traceroute and DNS lookup
 * through the system console tools, plus an HTTP download/upload speed test. Each button calls
 * Run, which validates the host, stores one time-limited CancellationTokenSource in the shared
 * running field, disables the inputs, and then calls either RunCommand or the optional metadata
 * lookup followed by SpeedResult and MeasureReading. Speed readings reach ShowSpeedProgress
 * through a Progress<SpeedReading>, gated by acceptingSpeedProgress and disposed. Run's finally
 * block clears running and re-enables the inputs, and Dispose cancels any test still in flight.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class AgentConnectivityPage : TabPage
{
    /// <summary>
    /// Non-null only while a test runs. Run uses it as a one-test-at-a-time guard, and the Stop
    /// button and Dispose cancel through it.
    /// </summary>
    private CancellationTokenSource running;
    /// <summary>
    /// Set by Dispose. Code that resumes after an await checks it before touching any control.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Progress reports are posted to the UI thread and can arrive after the run has finished. This
    /// flag lets late reports be dropped so they cannot overwrite the final result.
    /// </summary>
    private bool acceptingSpeedProgress;
    internal string ResultText { get { return output.Text; } }
    /// <summary>
    /// The bar is switched to marquee because no percentage exists yet while the ISP lookup runs.
    /// </summary>
    internal void BeginSpeed()
    {
        acceptingSpeedProgress = true;
        latencyValue.Text = downloadValue.Text = uploadValue.Text = "--";
        speedProgress.Value = 0;
        speedProgress.Style = ProgressBarStyle.Marquee;
        speedStatus.Text = "Looking up ISP / preparing test...";
    }
    internal void ShowSpeedProgress(SpeedReading value)
    {
        if (disposed || !acceptingSpeedProgress) return;
        RenderSpeed(value);
    }
    /// <summary>
    /// Download and upload stay "--" until bytes have been counted, so the zero-rate first reading
    /// does not look like a measurement. ProgressBar.Value throws for values outside 0..100 here.
    /// </summary>
    private void RenderSpeed(SpeedReading value)
    {
        latencyValue.Text = string.Format("{0:N0} ms", value.Latency);
        downloadValue.Text = value.Received > 0 ? string.Format("{0:N1} Mbps", value.DownloadMbps) : "--";
        uploadValue.Text = value.Sent > 0 ? string.Format("{0:N1} Mbps", value.UploadMbps) : "--";
        speedProgress.Style = ProgressBarStyle.Continuous;
        speedProgress.Value = value.Percent;
        speedStatus.Text = value.Stage + " - " + value.Percent + "%";
    }
    internal void CompleteSpeed(SpeedReading value, string details)
    {
        // The flag is cleared before rendering so queued reports cannot replace these values.
        // Forcing 100 also stops Run's finally block from marking the test incomplete.
        acceptingSpeedProgress = false;
        RenderSpeed(value);
        speedProgress.Value = 100;
        speedStatus.Text = "Completed - download and upload results below";
        output.Text = details + Environment.NewLine + Environment.NewLine + value.Summary();
        body.ScrollControlIntoView(output);
    }
    /// <summary>
    /// The label passed in is one of the value fields, so later text changes to that field update
    /// the label inside this tile.
    /// </summary>
    private void AddSpeedTile(string title, Label value)
    {
        Panel tile = new Panel { Width = 190, Height = 78, BackColor = Color.White, Margin = new Padding(0, 0, 10, 8) };
        tile.Controls.Add(new Label
        {
            Text = title, AutoSize = true, Location = new Point(12, 10), ForeColor = SupportTheme.Ink,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        });
        value.Text = "--"; value.AutoSize = true;
        value.Font = new Font("Segoe UI", 17f, FontStyle.Bold);
        value.ForeColor = Color.Teal; value.Location = new Point(12, 30);
        tile.Controls.Add(value); speedTiles.Controls.Add(tile);
    }
    private readonly TextBox target = new TextBox { Text = "remote-help.example", Width = 260 };
    private readonly TextBox output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
        WordWrap = false, Dock = DockStyle.Fill, Font = new Font("Consolas", 10), BackColor = Color.White };
    private readonly FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
        Padding = new Padding(8) };
    private readonly Button cancel = new Button { Text = "Stop test", AutoSize = true, Enabled = false };
    private readonly ComboBox size = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 310 };
    private readonly CheckBox metadata = new CheckBox { Text = "Include ISP / approximate IP location (ipapi.is)",
        AutoSize = true, Checked = true };
    private readonly Panel body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly Label latencyValue = new Label();
    private readonly Label downloadValue = new Label();
    private readonly Label uploadValue = new Label();
    private readonly Label speedStatus = new Label { AutoSize = true, Text = "Ready to test",
        Padding = new Padding(8, 4, 8, 4) };
    private readonly ProgressBar speedProgress = new ProgressBar { Dock = DockStyle.Bottom, Height = 16, Minimum = 0, Maximum = 100 };
    private readonly FlowLayoutPanel speedTiles = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
        Padding = new Padding(8), WrapContents = true };
    /// <summary>
    /// Windows Forms docks the last-added control first. Inside body, the host row therefore ends
    /// up on top and output lowest, and body (Fill) is added before speedPanel and stopRow so it
    /// takes only the space they leave.
    /// </summary>
    internal AgentConnectivityPage() : base("Connectivity")
    {
        Padding = new Padding(12); BackColor = SupportTheme.Canvas; ForeColor = SupportTheme.Ink;
        FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
        top.Controls.Add(new Label { Text = "Host name or IP", AutoSize = true, Padding = new Padding(0, 5, 8, 0) });
        top.Controls.Add(target);
        // Every button awaits Run with its kind string. A click while a test is running returns at
        // once.
        Action<string, string> add = (title, kind) => { Button b = new Button { Text = title, AutoSize = true }; b.Click += async (s, e) => await Run(kind); actions.Controls.Add(b); };
        add("Ping test", "ping"); add("Traceroute", "trace"); add("DNS lookup", "dns"); add("Speed test", "speed");
        FlowLayoutPanel stopRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
            Padding = new Padding(8) };
        // Stop only signals cancellation. Run's OperationCanceledException handler writes the
        // message and restores the controls.
        stopRow.Controls.Add(cancel); cancel.Click += (s, e) => { if (running != null) running.Cancel(); };
        FlowLayoutPanel speedOptions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
            Padding = new Padding(8) };
        LinkLabel ipapiLink = new LinkLabel { Text = "IP data: ipapi.is", AutoSize = true,
            Padding = new Padding(4) };
        // Shell execute opens the page in the default browser.
        ipapiLink.LinkClicked += (s, e) => Process.Start(new ProcessStartInfo("https://ipapi.is/") { UseShellExecute = true });
        size.Items.AddRange(new object[] { "Quick: 10 MiB down / 2 MiB up",
            "Standard: 100 MiB down / 25 MiB up", "Extended: 250 MiB down / 50 MiB up" });
        // The selected index feeds Sizes, and index 1 is the 100/25 MiB profile.
        size.SelectedIndex = 1; speedOptions.Controls.Add(size); speedOptions.Controls.Add(metadata);
        speedOptions.Controls.Add(ipapiLink);
        Label notice = new Label { Text = "Speed payload sizes are shown above (plus overhead). Cloudflare measures speed; optional ipapi.is lookup detects ISP/approximate location. Both providers see your public IP when used. Nothing runs automatically.", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(8), MaximumSize = new Size(850, 0) };
        // Keeps the notice wrapping to the page width, never narrower than 240 pixels.
        Resize += (s, e) => notice.MaximumSize = new Size(Math.Max(240, ClientSize.Width - 24), 0);
        AddSpeedTile("LATENCY", latencyValue); AddSpeedTile("DOWNLOAD", downloadValue); AddSpeedTile("UPLOAD", uploadValue);
        Panel speedPanel = new Panel { Dock = DockStyle.Top, Height = 133 };
        speedPanel.Controls.Add(speedTiles); speedPanel.Controls.Add(speedProgress);
        speedStatus.Dock = DockStyle.Bottom; speedPanel.Controls.Add(speedStatus);
        // speedPanel has a fixed height, so it is recomputed whenever the tiles rewrap. For
        // example, one row starting at padding 8 gives 8+78+8 = 94, plus the status height, 16 for
        // the bar, and 12.
        speedTiles.Layout += (sender, args) => {
            int tileBottom = 0;
            foreach (Control tile in speedTiles.Controls) tileBottom = Math.Max(tileBottom, tile.Bottom + tile.Margin.Bottom);
            speedPanel.Height = tileBottom + speedStatus.Height + speedProgress.Height + 12;
        };
        // A fixed height keeps output from being squeezed; the AutoScroll body scrolls instead.
        output.Dock = DockStyle.Top; output.Height = 210;
        body.Controls.Add(output); body.Controls.Add(notice); body.Controls.Add(speedOptions); body.Controls.Add(actions); body.Controls.Add(top); Controls.Add(body);
        Controls.Add(speedPanel);
        Controls.Add(stopRow); SupportTheme.Apply(this);
    }
    /// <summary>
    /// IP literals come back in IPAddress's normalized text. Anything else must match the host-name
    /// pattern: it starts and ends with a letter or digit, contains only letters, digits, dots and
    /// hyphens, has an optional trailing dot and no "..". A value such as "-n 100 x" is rejected,
    /// so it cannot add options to the tool's argument string.
    /// </summary>
    internal static string ValidateTarget(string value)
    {
        string host = (value ?? "").Trim();
        if (host.Length == 0 || host.Length > 253) throw new ArgumentException("Enter a host name or IP address.");
        IPAddress ip;
        if (IPAddress.TryParse(host, out ip) && !host.Contains(" ")) return ip.ToString();
        if (!Regex.IsMatch(host, @"^(?=.{1,253}$)[a-zA-Z0-9](?:[a-zA-Z0-9.-]*[a-zA-Z0-9])?\.?$") || host.Contains("..")) throw new ArgumentException("Use a host name or IP, without commands, spaces or options.");
        return host;
    }
    private async Task Run(string kind)
    {
        // Ignores clicks while another test is running.
        if (running != null) return;
        string checkedTarget = "";
        // The speed test does not use the host box, so validation runs only for the command tests.
        try { if (kind != "speed") checkedTarget = ValidateTarget(target.Text); }
        catch (Exception ex) { output.Text = ex.Message; return; }
        running = new CancellationTokenSource();
        // Time limits are 65 s for traceroute, 360 s for speed and 45 s otherwise. Expiry raises
        // the same OperationCanceledException as Stop.
        running.CancelAfter(TimeSpan.FromSeconds(kind == "trace" ? 65 : kind == "speed" ? 360 : 45));
        // The inputs stay disabled for the whole run. size.SelectedIndex is read only after the
        // metadata await, so the profile cannot change mid-test.
        actions.Enabled = target.Enabled = size.Enabled = metadata.Enabled = false; cancel.Enabled = true;
        output.Text = "Running " + kind + " test..." + Environment.NewLine;
        if (kind == "speed") BeginSpeed();
        try
        {
            if (kind == "speed")
            {
                string details = metadata.Checked ? await NetworkMetadata.Lookup(running.Token) : "ISP/location lookup disabled.";
                // If the page was disposed during the lookup, control updates are skipped, but the
                // finally block still runs.
                if (disposed) return;
                output.Text = details + Environment.NewLine + Environment.NewLine + "Measuring speed...";
                // The callback compares running with this captured source, so reports arriving
                // after running has been cleared or reassigned are ignored.
                CancellationTokenSource request = running;
                Progress<SpeedReading> readings = new Progress<SpeedReading>(reading => { if (running == request) ShowSpeedProgress(reading); });
                SpeedReading result = await SpeedResult(running.Token, size.SelectedIndex, readings);
                if (!disposed) CompleteSpeed(result, details);
            }
            else output.Text = await RunCommand(kind, checkedTarget, running.Token);
        }
        catch (OperationCanceledException) { if (!disposed) output.AppendText(Environment.NewLine + "Test stopped or reached its time limit."); }
        catch (Exception ex) { if (!disposed) output.AppendText(Environment.NewLine + "Test failed: " + ex.Message); }
        finally {
            // running is disposed and nulled here, which re-opens the guard for the next Run. A
            // speed bar left below 100 shows the test ended early.
            acceptingSpeedProgress = false;
            running.Dispose(); running = null;
            if (!disposed) {
                if (kind == "speed" && speedProgress.Value < 100) { speedProgress.Style = ProgressBarStyle.Continuous; speedStatus.Text = "Stopped / incomplete - see details below"; }
                actions.Enabled = target.Enabled = size.Enabled = metadata.Enabled = true; cancel.Enabled = false;
            }
        }
    }
    /// <summary>
    /// The target is validated again because this static method is reachable without going through
    /// Run. Executables are taken from the system directory, not PATH, and use fixed options: ping
    /// sends 4 echoes with a 1000 ms wait, tracert skips name resolution and stops at 12 hops, and
    /// nslookup uses a 2 s timeout with 1 retry.
    /// </summary>
    internal static async Task<string> RunCommand(string kind, string target, CancellationToken token)
    {
        string clean = ValidateTarget(target), file, args;
        if (kind == "ping") { file = "PING.EXE"; args = "-n 4 -w 1000 " + clean; }
        else if (kind == "trace") { file = "TRACERT.EXE"; args = "-d -h 12 -w 1000 " + clean; }
        else if (kind == "dns") { file = "nslookup.exe"; args = "-timeout=2 -retry=1 " + clean; }
        else throw new ArgumentException("Unsupported test");
        // Output and error lines arrive on thread-pool threads, so gate serializes appends.
        // Appending stops once 60000 characters are reached; the final line may go slightly past
        // that.
        StringBuilder text = new StringBuilder();
        object gate = new object();
        Process process = new Process();
        // Console tools write in the OEM code page, so standard output is decoded with it.
        process.StartInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,file), args) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
        };
        try {
            DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (gate) { if (text.Length < 60000) text.AppendLine(e.Data); } };
            process.OutputDataReceived += collect; process.ErrorDataReceived += collect; process.Start();
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            // On cancellation the process is killed, and errors from a process that has already
            // exited are swallowed. Parameterless WaitForExit also waits for the redirected
            // streams to drain, so every collected line is present before text is read.
            using (token.Register(() => { try { if (!process.HasExited) process.Kill(); } catch { } }))
                await Task.Run(() => process.WaitForExit());
            // A killed run throws here, so the caller reports it as stopped instead of returning
            // partial output.
            token.ThrowIfCancellationRequested();
            lock (gate) return text.ToString() + Environment.NewLine + "Exit code: " + process.ExitCode + ". Firewalls or network policy may block replies.";
        }
        finally { if (process != null) process.Dispose(); }
    }
    /// <summary>
    /// Defaults are 10 MiB down and 2 MiB up. Only text progress is reported, and the reading is
    /// reduced to its Summary string.
    /// </summary>
    internal static async Task<string> MeasureSpeed(HttpClient client, Uri origin, CancellationToken token, long download = 10485760, int upload = 2097152, IProgress<string> progress = null)
    { SpeedReading value = await MeasureReading(client, origin, token, download, upload, progress, null); return value.Summary(); }
    /// <summary>
    /// Caps are 250 MiB down and 50 MiB up. Relative paths resolve against origin, so origin needs
    /// a trailing "/" or its last path segment would be replaced. Latency is the mean of three full
    /// zero-byte round trips; the first may include connection setup.
    /// </summary>
    internal static async Task<SpeedReading> MeasureReading(HttpClient client, Uri origin, CancellationToken token, long download, int upload, IProgress<string> progress, IProgress<SpeedReading> readings)
    {
        if (download < 1 || download > 262144000 || upload < 1 || upload > 52428800) throw new ArgumentException("Speed payload exceeds allowed limits");
        double latency = 0; for (int i=0;i<3;i++){ Stopwatch watch=Stopwatch.StartNew(); using(HttpResponseMessage response=await client.GetAsync(new Uri(origin,"__down?bytes=0"),token)) { CheckResponse(response,"Latency"); await response.Content.ReadAsByteArrayAsync(); } latency += watch.Elapsed.TotalMilliseconds; }
        if (readings!=null) readings.Report(new SpeedReading{Latency=latency/3,DownloadTotal=download,UploadTotal=upload,Stage="Measuring download"});
        long received=0,sent=0;double downloadSeconds=0,uploadSeconds=0;byte[] buffer=new byte[65536];
        while(received<download)
        {
            // Each request asks for at most 10 MiB, so 25 MiB becomes 10, 10 and 5 MiB. Each
            // chunk's timer includes that request's latency.
            token.ThrowIfCancellationRequested();long chunk=Math.Min(10L*1048576,download-received);long chunkBytes=0;Stopwatch chunkTimer=Stopwatch.StartNew();
            // Streaming with ResponseHeadersRead avoids buffering the body, which the client's 64
            // KiB MaxResponseContentBufferSize would otherwise reject.
            using(HttpResponseMessage response=await client.GetAsync(new Uri(origin,"__down?bytes="+chunk),HttpCompletionOption.ResponseHeadersRead,token))
            { CheckResponse(response,"Download"); using(Stream content=await response.Content.ReadAsStreamAsync())
              { int n; while((n=await content.ReadAsync(buffer,0,buffer.Length,token))>0){ chunkBytes+=n; if(chunkBytes>chunk) throw new IOException("Speed test returned more data than requested."); } } }
            // A short chunk aborts the test before any upload is attempted.
            downloadSeconds+=chunkTimer.Elapsed.TotalSeconds; if(chunkBytes!=chunk) throw new IOException("Speed-test download was incomplete ("+chunkBytes+" of "+chunk+" bytes). No upload was attempted."); received+=chunkBytes;
            // Mbps is bits divided by seconds divided by 1e6, with seconds floored at 0.001. For
            // example, 10485760 bytes in 2 s gives 83886080/2/1e6 ≈ 41.9 Mbps.
            if(readings!=null) readings.Report(new SpeedReading{Latency=latency/3,DownloadMbps=received*8.0/Math.Max(0.001,downloadSeconds)/1000000.0,Received=received,DownloadTotal=download,UploadTotal=upload,Stage="Downloading"});
            if(progress!=null) progress.Report(string.Format("Download: {0:N0} / {1:N0} MiB", received/1048576.0,download/1048576.0));
        }
        // At most 2 MiB of random bytes is generated off the UI thread and reused for every POST.
        byte[] payload=new byte[Math.Min(upload,2097152)]; await Task.Run(delegate{using(RandomNumberGenerator r=RandomNumberGenerator.Create())r.GetBytes(payload);},token);
        while(sent<upload)
        {
            // The last POST sends only the remainder. For example, 25 MiB is sent as twelve 2 MiB
            // posts and one 1 MiB post.
            token.ThrowIfCancellationRequested();int size=(int)Math.Min(payload.Length,upload-sent);Stopwatch uploadTimer=Stopwatch.StartNew();
            using(ByteArrayContent content=new ByteArrayContent(payload,0,size))
            using(HttpResponseMessage response=await client.PostAsync(new Uri(origin,"__up"),content,token)) CheckResponse(response,"Upload");
            uploadSeconds+=uploadTimer.Elapsed.TotalSeconds;sent+=size;
            if(readings!=null) readings.Report(new SpeedReading{Latency=latency/3,DownloadMbps=received*8.0/Math.Max(0.001,downloadSeconds)/1000000.0,UploadMbps=sent*8.0/Math.Max(0.001,uploadSeconds)/1000000.0,Received=received,Sent=sent,DownloadTotal=download,UploadTotal=upload,Stage="Uploading"});
            if(progress!=null) progress.Report(string.Format("Upload: {0:N0} / {1:N0} MiB", sent/1048576.0,upload/1048576.0));
        }
        return new SpeedReading{Latency=latency/3,DownloadMbps=received*8.0/Math.Max(0.001,downloadSeconds)/1000000.0,UploadMbps=sent*8.0/Math.Max(0.001,uploadSeconds)/1000000.0,Received=received,Sent=sent,DownloadTotal=download,UploadTotal=upload,Stage="Completed"};
    }
    /// <summary>
    /// IsSuccessStatusCode accepts only 2xx. Because redirects are disabled, a 3xx response also
    /// fails the stage.
    /// </summary>
    private static void CheckResponse(HttpResponseMessage response, string stage)
    {
        if (!response.IsSuccessStatusCode) throw new HttpRequestException(stage + " request returned HTTP " + (int)response.StatusCode + ". The provider or network policy rejected this request; no automatic retry was made.");
    }
    /// <summary>
    /// Sizes are in MiB (download, upload). Any index other than 0 or 2, including -1, falls back
    /// to 100/25.
    /// </summary>
    internal static int[] Sizes(int index) { return index == 2 ? new[] { 250, 50 } : index == 0 ? new[] { 10, 2 } : new[] { 100, 25 }; }
    /// <summary>
    /// This adds TLS 1.2 to the process-wide ServicePointManager setting. The base URL can be
    /// overridden by an environment variable, requests time out after 150 s, and redirects are not
    /// followed.
    /// </summary>
    internal static async Task<string> SpeedTest(CancellationToken token, int profile, IProgress<string> progress = null) { ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12; HttpClientHandler h=new HttpClientHandler(){AllowAutoRedirect=false}; using (HttpClient c=new HttpClient(h) { Timeout=TimeSpan.FromSeconds(150), MaxResponseContentBufferSize=65536 }) return await MeasureSpeed(c,new Uri(Environment.GetEnvironmentVariable("MIREVIO_SPEED_URL") ?? "https://speed.cloudflare.com/"),token,Sizes(profile)[0]*1048576L,Sizes(profile)[1]*1048576,progress); }
    /// <summary>
    /// Same setup as SpeedTest, but this returns the structured reading and reports SpeedReading
    /// progress instead of text.
    /// </summary>
    internal static async Task<SpeedReading> SpeedResult(CancellationToken token, int profile, IProgress<SpeedReading> progress) { ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12; HttpClientHandler h=new HttpClientHandler(){AllowAutoRedirect=false}; using (HttpClient c=new HttpClient(h) { Timeout=TimeSpan.FromSeconds(150), MaxResponseContentBufferSize=65536 }) return await MeasureReading(c,new Uri(Environment.GetEnvironmentVariable("MIREVIO_SPEED_URL") ?? "https://speed.cloudflare.com/"),token,Sizes(profile)[0]*1048576L,Sizes(profile)[1]*1048576, null, progress); }
    /// <summary>
    /// disposed is set before Cancel, so continuations resumed by the cancellation already see it
    /// and leave the controls alone.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { disposed = true; if (running != null) running.Cancel(); } base.Dispose(disposing); }
}

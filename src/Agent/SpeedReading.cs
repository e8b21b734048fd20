using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class SpeedReading
{
    public double Latency { get; set; }
    public double DownloadMbps { get; set; }
    public double UploadMbps { get; set; }
    public long Received { get; set; }
    public long Sent { get; set; }
    public long DownloadTotal { get; set; }
    public long UploadTotal { get; set; }
    public string Stage { get; set; }

    public int Percent
    {
        get { return DownloadTotal + UploadTotal <= 0 ? 0 : (int)Math.Min(100, (Received + Sent) * 100 / (DownloadTotal + UploadTotal)); }
    }

    public string Summary()
    {
        return string.Format("Latency: {0:N0} ms" + Environment.NewLine + "Download: {1:N1} Mbps ({2:N1} of {3:N1} MiB)" + Environment.NewLine + "Upload: {4:N1} Mbps ({5:N1} of {6:N1} MiB)",
            Latency, DownloadMbps, Received / 1048576.0, DownloadTotal / 1048576.0, UploadMbps, Sent / 1048576.0, UploadTotal / 1048576.0);
    }
}

// The ISP / approximate location of the public address, from ipapi.is.
internal static class NetworkMetadata
{
    internal static async Task<string> Lookup(CancellationToken token)
    {
        using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
        using (HttpResponseMessage response = await client.GetAsync(Environment.GetEnvironmentVariable("MIREVIO_IPAPI_URL") ?? "https://api.ipapi.is/", token))
        {
            if (!response.IsSuccessStatusCode) return "ISP/location lookup returned HTTP " + (int)response.StatusCode + ".";
            Dictionary<string, object> value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
            Dictionary<string, object> company = SupportDesktop.Map(value, "company"), location = SupportDesktop.Map(value, "location");
            return "Public IP: " + SupportDesktop.Field(value, "ip") + Environment.NewLine +
                "ISP: " + SupportDesktop.Field(company, "name") + Environment.NewLine +
                "Approximate location: " + string.Join(", ", new[] { SupportDesktop.Field(location, "city"), SupportDesktop.Field(location, "state"), SupportDesktop.Field(location, "country") }.Where(part => part.Length > 0));
        }
    }
}

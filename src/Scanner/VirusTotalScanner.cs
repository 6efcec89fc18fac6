/*
 * Looks up a file hash on the VirusTotal v3 files endpoint and reduces the answer to a VTCheck
 * with a state, a detection count and a reason. Not-found and successful answers are cached per
 * hash for the life of the process. Rate limits, auth failures, other HTTP errors, timeouts and
 * exceptions are returned without caching, so the next call retries. No exception leaves
 * CheckHashAsync.
 */
using System.Net.Http;
using System.Collections.Concurrent;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace AntivirusApp.Scanner
{
    public enum VTState { Clean, Malicious, Unknown, Error }

    /// <summary>
    /// Malicious holds the detection count for Clean and Malicious results; Reason is set for
    /// Unknown and Error and stays empty otherwise.
    /// </summary>
    public sealed class VTCheck
    {
        public VTState State { get; init; }
        public int Malicious { get; init; }
        public string Reason { get; init; } = "";

        public static VTCheck Clean(int m = 0) => new VTCheck { State = VTState.Clean, Malicious = m };
        public static VTCheck Mal(int m = 1) => new VTCheck { State = VTState.Malicious, Malicious = m };
        public static VTCheck Unknown(string r = "not_found") => new VTCheck { State = VTState.Unknown, Reason = r };
        public static VTCheck Err(string r) => new VTCheck { State = VTState.Error, Reason = r };
    }

    public static class VirusTotalScanner
    {
        /// <summary>
        /// Shared by all lookups; a request that runs over 8 seconds surfaces as
        /// TaskCanceledException and becomes the timeout result.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        private const string ApiKey = "YOUR_VIRUSTOTAL_API_KEY";

        /// <summary>
        /// Keys ignore case, so the uppercase and lowercase forms of one hash share an entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, VTCheck> Cache =
            new ConcurrentDictionary<string, VTCheck>(StringComparer.OrdinalIgnoreCase);

        public static async Task<VTCheck> CheckHashAsync(string hash, CancellationToken ct = default)
        {
            try
            {
                // An MD5 string has exactly 32 characters and passes; anything shorter is rejected
                // before any request is made.
                if (string.IsNullOrWhiteSpace(hash) || hash.Length < 32)
                    return VTCheck.Err("invalid_hash");

                if (Cache.TryGetValue(hash, out var cached)) return cached;

                // VIRUSTOTAL_URL, where set, points the lookup at another base address.
                var baseUrl = Environment.GetEnvironmentVariable("VIRUSTOTAL_URL") ?? "https://www.virustotal.com";
                var req = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/api/v3/files/{hash}");
                req.Headers.Add("x-apikey", ApiKey);

                using var resp = await client.SendAsync(req, ct);

                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return Cache[hash] = VTCheck.Unknown("not_in_vt");

                if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    return VTCheck.Err("rate_limited"); // не кэшируем

                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    return VTCheck.Err("unauthorized");

                if (!resp.IsSuccessStatusCode)
                    return VTCheck.Err($"http_{(int)resp.StatusCode}");

                var body = await resp.Content.ReadAsStringAsync(ct);
                var json = JObject.Parse(body);
                // A missing key at any level gives 0, so an answer without analysis stats counts
                // as clean; a malicious count of 5 gives Mal(5).
                int mal = (int)(json["data"]?["attributes"]?["last_analysis_stats"]?["malicious"] ?? 0);

                var result = mal > 0 ? VTCheck.Mal(mal) : VTCheck.Clean(mal);
                Cache[hash] = result;
                return result;
            }
            catch (TaskCanceledException)
            {
                return VTCheck.Err("timeout"); // не кэшируем
            }
            catch (Exception ex)
            {
                return VTCheck.Err($"exception:{ex.GetType().Name}");
            }
        }
    }
}

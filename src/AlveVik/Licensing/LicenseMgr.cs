/*
 * Decides whether the app may run by checking a cached JSON Web Token first and falling back to a
 * Microsoft Store license confirmed by a remote server. CheckLicenseAsync reads User.jwt under
 * AppGlobals.AppDataPath. An expired token is sent to the refresh endpoint and a live one to the
 * validation endpoint, and success on either path returns true, rewriting the file when a new
 * token arrives. When no token path succeeds, the Store license is read, turned into a signed
 * payload carrying a hashed machine fingerprint, and posted with retries; a valid answer's token
 * is saved for the next run. The network helpers turn HTTP errors and exceptions into an invalid
 * response instead of throwing, and denials reach the user through message boxes.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.ApplicationModel;
using Windows.Services.Store;

namespace AlveVik.Licensing
{
    /// <summary>
    /// Holds no fields. Each call builds its own HttpClient and reads its state from disk and the
    /// Store, so instances share nothing between checks.
    /// </summary>
    public class LicenseMgr
    {
        /// <summary>
        /// Reading Package.Current.Id throws when the process has no package identity, and the
        /// catch uses that to detect an unpackaged launch. The result is wrapped in a completed
        /// task so callers can await it like the async check.
        /// </summary>
        public static Task<bool> CheckPackaged()
        {
            try
            {
                var id = Package.Current.Id;
                return Task.FromResult(true);
            }
            catch (Exception)
            {
                MessageBox.Show("App cannot be ran outside of container environment.");
                return Task.FromResult(false);
            }
        }

        public async Task<bool> CheckLicenseAsync()
        {
            try
            {
                // The path is computed before the branch because the Store fallback below writes a
                // fresh token to the same file.
                var jwtFile = Path.Combine(AppGlobals.AppDataPath, "User.jwt");

                if (File.Exists(jwtFile))
                {
                    var jwt = File.ReadAllText(jwtFile);

                    // Anything IsJwtExpired cannot parse also counts as expired, so a malformed
                    // token goes straight to refresh. If the refresh yields no token, control
                    // falls through to the full Store check below.
                    if (IsJwtExpired(jwt))
                    {
                        var refreshResult = await RefreshJwtWithServer(jwt);
                        if (refreshResult.IsValid && !string.IsNullOrEmpty(refreshResult.JwtToken))
                        {
                            File.WriteAllText(jwtFile, refreshResult.JwtToken);
                            return true;
                        }
                    }
                    else
                    {
                        // A token that still looks unexpired is confirmed by the server, which can
                        // also ask for rotation through NeedsRefresh.
                        var validationResult = await ValidateExistingJwtWithServer(jwt);
                        if (validationResult.IsValid)
                        {
                            // A failed refresh here is ignored. The current token was already
                            // accepted, so the method returns true and keeps the old file.
                            if (validationResult.NeedsRefresh)
                            {
                                var refreshResult = await RefreshJwtWithServer(jwt);
                                if (refreshResult.IsValid && !string.IsNullOrEmpty(refreshResult.JwtToken))
                                {
                                    File.WriteAllText(jwtFile, refreshResult.JwtToken);
                                }
                            }
                            return true;
                        }
                    }
                }

                // Reached when there is no token file or when every token path failed. From here
                // the Store license decides the outcome.
                var context = StoreContext.GetDefault();
                var appLicense = await context.GetAppLicenseAsync();

                // An inactive license ends the check without contacting the licensing server.
                if (!appLicense.IsActive)
                {
                    MessageBox.Show("App License could not be determined, check that you're logged into the Microsoft Store.");
                    return false;
                }

                var extendedData = appLicense.ExtendedJsonData;

                var payload = await CreateVerificationPayload(appLicense);
                // Retries only transient failures; a definitive rejection returns after the first
                // attempt.
                var serverResult = await SendLicenseVerificationWithRetry(payload);

                if (serverResult.IsValid)
                {
                    if (!string.IsNullOrEmpty(serverResult.JwtToken))
                    {
                        try
                        {
                            // The folder is created first because it may not exist on a first run.
                            // A failed write is swallowed so that a valid license still returns
                            // true, and the next launch simply repeats the Store path.
                            Directory.CreateDirectory(Path.GetDirectoryName(jwtFile));
                            File.WriteAllText(jwtFile, serverResult.JwtToken);
                        }
                        catch (Exception) { }
                    }

                    return true;
                }
                else
                {
                    MessageBox.Show("License verification failed. Please ensure you're using a legitimate copy of Cider.");
                    return false;
                }
            }
            catch (Exception)
            {
                // Any exception escaping the steps above, including those from Store calls or file
                // reads, lands here and denies the run.
                MessageBox.Show("An error occurred while checking the license. If you experience this issue again, please contact us on Discord.");
                return false;
            }
        }

        /// <summary>
        /// Request body for verify-license. Json.NET serializes it using these property names as
        /// the JSON keys.
        /// </summary>
        private class LicenseVerificationPayload
        {
            public string ProductId { get; set; }
            public bool IsActive { get; set; }
            public bool IsTrial { get; set; }
            public string HardwareId { get; set; }
            public string UserId { get; set; }
            public long Timestamp { get; set; }
            public string ExtendedData { get; set; }
            public string Signature { get; set; }
        }

        /// <summary>
        /// Reply shape shared by the verify, validate and refresh calls. The local helpers also
        /// build instances of it to report failures, so Message holds either server text or local
        /// error text, and IsDefinitiveFailure inspects both.
        /// </summary>
        private class LicenseVerificationResponse
        {
            public bool IsValid { get; set; }
            public string Message { get; set; }
            public string JwtToken { get; set; }
            public bool NeedsRefresh { get; set; }
        }

        /// <summary>
        /// Posts the cached token to the validate endpoint and returns the server's decoded reply.
        /// A non-success status or any exception becomes an invalid response instead of
        /// propagating.
        /// </summary>
        private async Task<LicenseVerificationResponse> ValidateExistingJwtWithServer(string jwt)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri("https://licensing.example");

                    var requestData = new JwtValidationRequest
                    {
                        JwtToken = jwt,
                    };

                    var json = JsonConvert.SerializeObject(requestData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync("/api/v1/msft/validate-jwt", content);

                    if (response.IsSuccessStatusCode)
                    {
                        var responseJson = await response.Content.ReadAsStringAsync();
                        return JsonConvert.DeserializeObject<LicenseVerificationResponse>(responseJson);
                    }
                    else
                    {
                        return new LicenseVerificationResponse
                        {
                            IsValid = false,
                            Message = "JWT validation failed"
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                return new LicenseVerificationResponse
                {
                    IsValid = false,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Gathers the fields the server checks and signs them. productId comes from the productId
        /// key of the license's extended JSON. userId is productId plus the package family name:
        /// productId 9ABC with family name Foo_xyz gives 9ABC-Foo_xyz, and a missing key gives
        /// -Foo_xyz. Any failure, such as missing or unparsable extended data, replaces both values
        /// with the anonymous fallback.
        /// </summary>
        private async Task<LicenseVerificationPayload> CreateVerificationPayload(StoreAppLicense appLicense)
        {
            var hardwareId = GetHardwareIdentifier();

            string userId = "";
            string productId = "";

            try
            {
                var extendedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(appLicense.ExtendedJsonData);
                if (extendedData.ContainsKey("productId"))
                {
                    productId = extendedData["productId"].ToString();
                    userId = productId;
                }

                var packageInfo = Windows.ApplicationModel.Package.Current.Id;
                userId += "-" + packageInfo.FamilyName;
            }
            catch (Exception)
            {
                userId = "anonymous-" + Environment.UserName;
                productId = "unknown";
            }

            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // The field order and the True/False spelling of the bools are part of the signed
            // text, so changing either one changes every signature.
            var signatureData = $"{productId}|{appLicense.IsActive}|{appLicense.IsTrial}|{hardwareId}|{userId}|{timestamp}";
            var signature = ComputeHmacSha256(signatureData, "HMAC_KEY_PLACEHOLDER");

            return new LicenseVerificationPayload
            {
                ProductId = productId,
                IsActive = appLicense.IsActive,
                IsTrial = appLicense.IsTrial,
                HardwareId = hardwareId,
                UserId = userId,
                Timestamp = timestamp,
                ExtendedData = appLicense.ExtendedJsonData,
                Signature = signature
            };
        }

        /// <summary>
        /// Stops as soon as the server accepts the license or the message names a permanent
        /// rejection; otherwise it waits with exponential backoff and tries again. With the default
        /// of three attempts, the waits are 1000 ms after the first and 2000 ms after the second,
        /// with none after the last. The 5000 ms cap first applies after a fourth attempt. A
        /// maxRetries of zero or less returns the generic failure without sending any request.
        /// </summary>
        private async Task<LicenseVerificationResponse> SendLicenseVerificationWithRetry(
            LicenseVerificationPayload payload,
            int maxRetries = 3)
        {
            var attempt = 1;

            while (attempt <= maxRetries)
            {
                var result = await SendLicenseVerificationToServer(payload);
                if (result.IsValid || IsDefinitiveFailure(result.Message))
                {
                    return result;
                }

                if (attempt < maxRetries)
                {
                    var delay = Math.Min(1000 * (int)Math.Pow(2, attempt - 1), 5000);
                    await Task.Delay(delay);
                }

                attempt++;
            }

            return new LicenseVerificationResponse
            {
                IsValid = false,
                Message = "License verification failed after multiple attempts"
            };
        }

        /// <summary>
        /// Builds a machine fingerprint from the first processor id, the first base board serial,
        /// the machine name and the user name, joined with | and returned as a 44-character Base64
        /// SHA-256 digest. If the processor query throws, a core-count entry is added in its place,
        /// while a failed board query adds nothing. If anything else throws, a hash of the machine
        /// name, user name and OS version is returned instead. Because the user name is included,
        /// each Windows account yields a different value.
        /// </summary>
        private string GetHardwareIdentifier()
        {
            try
            {
                var components = new List<string>();

                try
                {
                    using (var cpu = new ManagementClass("Win32_Processor"))
                    using (var cpuInstances = cpu.GetInstances())
                    {
                        var cpuIds = cpuInstances
                            .Cast<ManagementObject>()
                            .Select(x => x.Properties["ProcessorId"].Value?.ToString() ?? "")
                            .FirstOrDefault();

                        // A null or empty ProcessorId, or no instances at all, leaves the CPU part
                        // out entirely rather than adding an empty CPU: entry.
                        if (!string.IsNullOrEmpty(cpuIds))
                            components.Add($"CPU:{cpuIds}");
                    }
                }
                catch (Exception)
                {
                    components.Add($"CPU:fallback-{Environment.ProcessorCount}");
                }

                try
                {
                    using (var board = new ManagementClass("Win32_BaseBoard"))
                    using (var boardInstances = board.GetInstances())
                    {
                        var boardSerials = boardInstances
                            .Cast<ManagementObject>()
                            .Select(x => x.Properties["SerialNumber"].Value?.ToString() ?? "")
                            .FirstOrDefault();

                        // A serial equal to that literal default text is skipped, so boards
                        // without a real serial don't all contribute the same component.
                        if (!string.IsNullOrEmpty(boardSerials) && boardSerials != "To be filled by O.E.M.")
                            components.Add($"MB:{boardSerials}");
                    }
                }
                catch (Exception)
                {
                }

                components.Add($"MACHINE:{Environment.MachineName}");
                components.Add($"USER:{Environment.UserName}");

                // Components are joined in the order they were added, for example
                // CPU:X|MB:Y|MACHINE:PC|USER:bob, so reordering the steps above changes every
                // hash.
                var combined = string.Join("|", components);

                using (var sha256 = SHA256.Create())
                {
                    var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
                    return Convert.ToBase64String(hashBytes);
                }
            }
            catch (Exception)
            {
                var fallback = $"FALLBACK-{Environment.MachineName}-{Environment.UserName}-{Environment.OSVersion.Version}";
                using (var sha256 = SHA256.Create())
                {
                    var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fallback));
                    return Convert.ToBase64String(hashBytes);
                }
            }
        }

        /// <summary>
        /// Returns the Base64 HMAC-SHA256 of the UTF-8 data under the UTF-8 key bytes. The same
        /// inputs always produce the same 44-character string.
        /// </summary>
        private string ComputeHmacSha256(string data, string key)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                var hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
                return Convert.ToBase64String(hashBytes);
            }
        }

        /// <summary>
        /// Posts the payload to the verify endpoint with a 30-second timeout and maps every outcome
        /// to a response. Several of the status texts contain words that IsDefinitiveFailure looks
        /// for, so 401 and 403 stop the retry loop, while 404, 429, 500 and 503 are retried.
        /// </summary>
        private async Task<LicenseVerificationResponse> SendLicenseVerificationToServer(LicenseVerificationPayload payload)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(30);
                    client.BaseAddress = new Uri("https://licensing.example");

                    var json = JsonConvert.SerializeObject(payload);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync("/api/v1/msft/verify-license", content);

                    if (response.IsSuccessStatusCode)
                    {
                        var responseJson = await response.Content.ReadAsStringAsync();

                        try
                        {
                            var result = JsonConvert.DeserializeObject<LicenseVerificationResponse>(responseJson);

                            // A JSON null or an empty body deserializes to null. It is replaced
                            // here so callers can read IsValid without a null check.
                            if (result == null)
                            {
                                result = new LicenseVerificationResponse
                                {
                                    IsValid = false,
                                    Message = "Empty response from server"
                                };
                            }

                            return result;
                        }
                        catch (Exception ex)
                        {
                            return new LicenseVerificationResponse
                            {
                                IsValid = false,
                                Message = "Invalid response format: " + ex.Message
                            };
                        }
                    }
                    else
                    {
                        var errorContent = await response.Content.ReadAsStringAsync();
                        var errorMessage = response.StatusCode switch
                        {
                            System.Net.HttpStatusCode.Unauthorized => "License verification failed - unauthorized",
                            System.Net.HttpStatusCode.Forbidden => "License verification failed - access denied",
                            System.Net.HttpStatusCode.NotFound => "License verification service not found",
                            System.Net.HttpStatusCode.TooManyRequests => "Too many verification requests - please try again later",
                            System.Net.HttpStatusCode.InternalServerError => "Server error during verification - please try again",
                            System.Net.HttpStatusCode.ServiceUnavailable => "License verification service temporarily unavailable",
                            _ => $"Server communication failed with status {response.StatusCode}"
                        };
                        return new LicenseVerificationResponse
                        {
                            IsValid = false,
                            Message = errorMessage
                        };
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                return new LicenseVerificationResponse
                {
                    IsValid = false,
                    Message = $"Network error: {ex.Message}"
                };
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                return new LicenseVerificationResponse
                {
                    IsValid = false,
                    Message = "Request timed out - please check your connection"
                };
            }
            catch (Exception ex)
            {
                return new LicenseVerificationResponse
                {
                    IsValid = false,
                    Message = $"Verification error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Body for validate-jwt, serialized as a single JwtToken property.
        /// </summary>
        private class JwtValidationRequest
        {
            public string JwtToken { get; set; }
        }

        /// <summary>
        /// Body for refresh-jwt, with the same single JwtToken property.
        /// </summary>
        private class JwtRefreshRequest
        {
            public string JwtToken { get; set; }
        }

        /// <summary>
        /// Follows the same request pattern as validation but targets refresh-jwt. Callers accept
        /// the result only when IsValid is set and JwtToken is non-empty, so a reply without a new
        /// token counts as a failure.
        /// </summary>
        private async Task<LicenseVerificationResponse> RefreshJwtWithServer(string jwt)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri("https://licensing.example");

                    var requestData = new JwtRefreshRequest
                    {
                        JwtToken = jwt,
                    };

                    var json = JsonConvert.SerializeObject(requestData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync("/api/v1/msft/refresh-jwt", content);

                    if (response.IsSuccessStatusCode)
                    {
                        var responseJson = await response.Content.ReadAsStringAsync();
                        return JsonConvert.DeserializeObject<LicenseVerificationResponse>(responseJson);
                    }
                    else
                    {
                        return new LicenseVerificationResponse
                        {
                            IsValid = false,
                            Message = "JWT refresh failed"
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                return new LicenseVerificationResponse
                {
                    IsValid = false,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Reads the exp claim from the token's middle segment without checking the signature. A
        /// token that is not three dot-separated parts, or whose payload fails to decode or parse,
        /// counts as expired so the caller refreshes it. A payload without exp counts as never
        /// expiring. The token is expired from the exp second onward: exp 1000 is expired when now
        /// is 1000 and live at 999.
        /// </summary>
        private bool IsJwtExpired(string jwt)
        {
            try
            {
                var parts = jwt.Split('.');
                if (parts.Length != 3) return true;

                var payload = Decode(parts[1]);
                var payloadData = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);

                if (!payloadData.TryGetValue("exp", out object exp))
                    return false;

                long expiryTimestamp;
                // Json.NET usually yields long for integer claims, but other numeric forms go
                // through Convert.ToInt64. A value that cannot be converted throws and ends up
                // reported as expired.
                if (exp is long longVal)
                    expiryTimestamp = longVal;
                else
                    expiryTimestamp = Convert.ToInt64(exp);

                var currentTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return currentTimestamp >= expiryTimestamp;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Converts base64url to standard Base64. It restores padding from the length remainder, so
        /// a 6-character segment gets == and a 7-character one gets =, then swaps - and _ back to +
        /// and /. A remainder of 1 is never valid and makes FromBase64String throw, which
        /// IsJwtExpired treats as expired.
        /// </summary>
        private string Decode(string base64Url)
        {
            var base64 = base64Url;
            switch (base64Url.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
            }

            base64 = base64.Replace('-', '+').Replace('_', '/');
            var decodedBytes = System.Convert.FromBase64String(base64);
            return Encoding.UTF8.GetString(decodedBytes);
        }

        /// <summary>
        /// Matches case-insensitively by substring against the response message. The local texts
        /// from SendLicenseVerificationToServer, and any server Message containing these words, end
        /// the retries. A null message is never definitive.
        /// </summary>
        private bool IsDefinitiveFailure(string message)
        {
            var permanentFailures = new[]
            {
                "unauthorized", "access denied", "invalid license", "forbidden"
            };

            return permanentFailures.Any(failure =>
                message?.ToLowerInvariant().Contains(failure) == true);
        }
    }
}

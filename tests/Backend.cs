/*
 * Starts the Python backend stub from the test tree, waits until it accepts a login, and kills it
 * on Dispose. Static helpers fetch a real token over HTTP, build unsigned tokens with a chosen
 * user, permissions and expiry, and reset the program's registry settings, optionally leaving a
 * stored token. Tests must call StoreToken before starting the program.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace VelbeNo.Tests
{
    /// <summary>
    /// Runs stubs/backend.py on the port of BASE_URL for the tests that talk to the backend, and
    /// sets up the stored login as a user would have left it.
    /// </summary>
    public sealed class Backend : IDisposable
    {
        public const string Url = "http://localhost:8471/api/";
        readonly Process process;

        public Backend()
        {
            string dir = AppHost.Dir;
            while (!File.Exists(Path.Combine(dir, "stubs", "backend.py"))) dir = Path.GetDirectoryName(dir);
            process = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(dir, "stubs", "backend.py") + "\" --analysis-seconds 2 --user sender:pw:send --user drafter:pw:draft")
                { UseShellExecute = false });
            // Wait.Until polls every 100 ms for up to 20 s. A WebException means the stub is not
            // listening yet, so the check returns false and is retried.
            Wait.Until(() =>
            {
                try { Login("sender", "pw"); return true; }
                catch (WebException) { return false; }
            });
        }

        public static string Login(string user, string password)
        {
            using (WebClient client = new WebClient())
            {
                // Posts the credentials as form fields, then reads the "token" string from the
                // JSON reply.
                byte[] answer = client.UploadValues(Url + "gui-api-token-auth", new NameValueCollection { { "username", user }, { "password", password } });
                return (string)JObject.Parse(Encoding.UTF8.GetString(answer))["token"];
            }
        }

        /// <summary>An unsigned token, as the program reads only its payload.</summary>
        public static string Token(string user, string permissions, TimeSpan expiresIn)
        {
            long exp = DateTimeOffset.UtcNow.Add(expiresIn).ToUnixTimeSeconds();
            string payload = new JObject { { "username", user }, { "permissions", permissions }, { "exp", exp } }.ToString();
            // The payload is base64url encoded: padding is trimmed and '+' and '/' become '-' and
            // '_'.
            return "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".c2ln";
        }

        /// <summary>Starts from no settings, or from a stored token, before the program starts.</summary>
        public static void StoreToken(string token)
        {
            // Passing false means no exception is thrown when the key is absent. Deleting the
            // whole tree clears both Client and printer values.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\VelbeNo", false);
            if (token == null) return;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\VelbeNo\Client"))
            {
                key.SetValue("Token", token);
                key.Flush();
            }
        }

        public static string PrintedFile(string content)
        {
            // The GUID in "N" format gives 32 hex digits without hyphens, so each call gets its
            // own file.
            string path = Path.Combine(Path.GetTempPath(), "velbeno_test_" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            process.Kill();
        }
    }
}

/*
 * Acts as a browser native messaging host. With "--register" it writes a host manifest next to the
 * executable and points per-user Chrome and Edge registry keys at it; otherwise it loops reading
 * length-prefixed JSON messages from stdin. Each message goes to a local desktop app, first by
 * HTTP POST to a loopback URL and then, if that yields nothing, over a named pipe. Both routes
 * send a token that is read from a file in the user's application data folder for every message.
 * The reply is wrapped as a JSON object if needed and written to stdout with the same 4-byte
 * length framing.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace EarnTime.NativeHost
{
    public class Program
    {
        private const string HostName = "com.earntime.browser_host";
        private const string PipeName = "EarnTimeTabPipe";
        private const string HttpUrl = "http://127.0.0.1:49200/tab/";
        private const string TokenHeaderName = "X-EarnTime-Token";
        private const string PipeTokenPrefix = "EARNTIME-TOKEN:";

        /// <summary>
        /// Shared client whose 6-second timeout bounds how long one message can block the loop
        /// before the pipe fallback is tried.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };

        /// <summary>
        /// Returns the trimmed token only if it is exactly 64 characters long; a missing file, any
        /// other length or any IO error yields null, which ForwardToApp treats as the app being
        /// offline.
        /// </summary>
        private static string? LoadIpcToken()
        {
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var tokenPath = Path.Combine(appData, "EarnTime", "ipc_token.dat");
                if (File.Exists(tokenPath))
                {
                    var t = File.ReadAllText(tokenPath, Encoding.UTF8).Trim();
                    if (t.Length == 64) return t;
                }
            }
            catch { /* ignore */ }
            return null;
        }

        public static void Main(string[] args)
        {
            // Only the first argument is checked, case-insensitively; every other invocation
            // enters the message loop.
            if (args.Length > 0 && args[0].Equals("--register", StringComparison.OrdinalIgnoreCase))
            {
                RegisterHost();
                return;
            }

            RunNativeHostLoop();
        }

        private static void RunNativeHostLoop()
        {
            using var stdin = Console.OpenStandardInput();
            using var stdout = Console.OpenStandardOutput();

            byte[] lengthPrefixBuf = new byte[4];

            while (true)
            {
                try
                {
                    // Each frame is a 4-byte length in the machine's byte order followed by that
                    // many UTF-8 bytes; a short read of the prefix means stdin has closed, which
                    // ends the loop.
                    if (stdin.Read(lengthPrefixBuf, 0, 4) < 4) break;
                    int len = BitConverter.ToInt32(lengthPrefixBuf, 0);
                    // Zero, negative or larger-than-1 MiB lengths end the host instead of skipping
                    // the frame.
                    if (len <= 0 || len > 1024 * 1024) break;

                    byte[] payload = new byte[len];
                    int readTotal = 0;
                    // Read may return fewer bytes than requested, so it repeats until the frame is
                    // full; end of stream in mid-frame exits the host.
                    while (readTotal < len)
                    {
                        int r = stdin.Read(payload, readTotal, len - readTotal);
                        if (r <= 0) break;
                        readTotal += r;
                    }
                    if (readTotal < len) break;

                    string messageJson = Encoding.UTF8.GetString(payload);
                    string response = ForwardToApp(messageJson);

                    // Нативное сообщение Chrome ДОЛЖНО быть JSON-объектом {…}.
                    // Сервер возвращает plain text ("started"/"updated") — оборачиваем.
                    string normalized;
                    // Example: the reply "updated" becomes {"status":"ok","category":"updated"},
                    // while a reply that already starts with { and ends with } is passed through
                    // as is.
                    if (response.TrimStart().StartsWith("{") && response.TrimEnd().EndsWith("}"))
                    {
                        normalized = response;
                    }
                    else
                    {
                        normalized = JsonSerializer.Serialize(new { status = "ok", category = response });
                    }
                    byte[] outBuf = Encoding.UTF8.GetBytes(normalized);
                    // The reply's length prefix is also in machine byte order, matching the read
                    // side.
                    byte[] lenBuf = BitConverter.GetBytes(outBuf.Length);

                    stdout.Write(lenBuf, 0, 4);
                    stdout.Write(outBuf, 0, outBuf.Length);
                    stdout.Flush();
                }
                catch
                {
                    // Any exception ends the loop and the process, so the browser sees the host
                    // disconnect.
                    break;
                }
            }
        }

        private static string ForwardToApp(string messageJson)
        {
            // Because the token is reloaded on every message, a token file rewritten while the
            // host runs is picked up on the next request.
            string? token = LoadIpcToken();
            if (string.IsNullOrEmpty(token))
                return "{\"status\":\"app_offline\",\"category\":\"Unknown\",\"reason\":\"Запустите EarnTime.exe\"}";

            // Метод 1: HTTP POST на 127.0.0.1:49200/tab/ через HttpClient
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, HttpUrl);
                req.Headers.Add(TokenHeaderName, token);
                req.Content = new StringContent(messageJson, Encoding.UTF8, "application/json");

                // A synchronous send; a non-success status, an empty body or any exception falls
                // through to the pipe.
                using var resp = HttpClient.Send(req);
                if (resp.IsSuccessStatusCode)
                {
                    var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!string.IsNullOrWhiteSpace(body))
                        return body;
                }
            }
            catch { /* HTTP недоступен, пробуем Named Pipe */ }

            // Метод 2 (fallback): Named Pipe
            try
            {
                // CurrentUserOnly limits the connection to a pipe server running as the same user,
                // and Connect waits at most 500 ms.
                using var pipe = new NamedPipeClientStream(
                    ".", PipeName,
                    PipeDirection.InOut,
                    PipeOptions.CurrentUserOnly);

                pipe.Connect(500);

                using var writer = new StreamWriter(pipe, Encoding.UTF8, leaveOpen: true) { AutoFlush = true };
                using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);

                // The pipe protocol is line-based: a prefixed token line, then the message line,
                // then a single reply line is read back.
                writer.WriteLine(PipeTokenPrefix + token);
                writer.WriteLine(messageJson);

                string? response = reader.ReadLine();
                if (!string.IsNullOrWhiteSpace(response))
                    return response;
            }
            catch { /* ignore */ }

            // The same offline JSON as for a missing token, so the extension gets one shape for
            // every failure.
            return "{\"status\":\"app_offline\",\"category\":\"Unknown\",\"reason\":\"Запустите EarnTime.exe\"}";
        }

        public static void RegisterHost()
        {
            try
            {
                // Both paths come from the directory of the running executable, so registration
                // has to be run from the location the browser will launch.
                string hostDir = AppContext.BaseDirectory;
                string manifestPath = Path.Combine(hostDir, $"{HostName}.json");
                string hostExePath = Path.Combine(hostDir, "EarnTime.NativeHost.exe");

                // Создаем манифест для Native Messaging
                var manifest = new
                {
                    name = HostName,
                    description = "EarnTime Native Messaging Host for Tab Tracking",
                    path = hostExePath,
                    type = "stdio",
                    allowed_origins = new[] { "chrome-extension://ogbfeoihahibfjienbgibiiiippglpcm/" }
                };

                string json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(manifestPath, json);

                // Записываем в реестр Chrome и Edge для текущего пользователя
                string chromeRegistryPath = $@"Software\Google\Chrome\NativeMessagingHosts\{HostName}";
                // The key's default value holds the manifest path; CreateSubKey opens an existing
                // key, so running registration again overwrites the value.
                using (var key = Registry.CurrentUser.CreateSubKey(chromeRegistryPath))
                {
                    key.SetValue("", manifestPath);
                }

                string edgeRegistryPath = $@"Software\Microsoft\Edge\NativeMessagingHosts\{HostName}";
                using (var key = Registry.CurrentUser.CreateSubKey(edgeRegistryPath))
                {
                    key.SetValue("", manifestPath);
                }

                // Логирование в консоль (для отладки)
                Console.WriteLine($"[EarnTime.NativeHost] Зарегистрирован в реестре: {manifestPath}");
            }
            catch (Exception ex)
            {
                // Failures are only printed, and the process still exits normally.
                Console.WriteLine($"[EarnTime.NativeHost] Ошибка регистрации: {ex.Message}");
            }
        }
    }
}

/*
 * Runs as a hosted background service that listens for HTTP requests on a configured port and
 * answers each one with the caller's address. When a POST body decodes to a user/IP record, it
 * rewrites the source address of matching filter and NAT rules on a remote REST API host. Settings
 * come from Config.ini in the application folder. StartAsync decodes the API credentials before
 * ExecuteAsync builds the listener, and HandleIncomingConnections compares the posted address with
 * GetStoredIPOf and calls SetIPFor on a change. Every remote call is signed by Auth_gen from the
 * shared secret, apikey and utcTime fields, so these must be set before requests arrive.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;

namespace Quadaren
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;

        /// <summary>
        /// Recreated on every pass of the ExecuteAsync loop and closed in its finally block.
        /// </summary>
        private HttpListener? listener;
        /// <summary>
        /// Host name or address used in every REST URL. An empty value means Config.ini or its key
        /// is missing, and that makes ExecuteAsync write a default file.
        /// </summary>
        private readonly string pfSense;
        /// <summary>
        /// Holds the UTF-8 text decoded from the base64 config value in StartAsync. It stays unset
        /// if that value is not valid base64.
        /// </summary>
        private string secret;
        private string apikey;
        private readonly string url;
        /// <summary>
        /// This flag and utcTime are only ever set to true in ExecuteAsync, never reset, so turning
        /// a setting off needs a restart.
        /// </summary>
        private bool logging;
        private bool utcTime;

        /// <summary>
        /// Shared by all requests: it holds the address of the last non-favicon caller and is sent
        /// back as the body of every response.
        /// </summary>
        private string pageData;
        /// <summary>
        /// Shape of the decoded POST JSON. Newtonsoft binds the JSON fields to the constructor
        /// parameters by name, because this is the type's only constructor.
        /// </summary>
        public class UserData
        {
            public UserData(string user, string ip, string timestamp)
            {
                User = user;
                Ip = ip;
                Timestamp = timestamp;
            }

            public string User { get; set; }
            public string Ip { get; set; }
            public string Timestamp { get; set; }
        }
        public Worker(ILogger<Worker> logger)
        {
            _logger = logger;
            //Reading the configuration file
            pfSense = IniFileManager.IniReadValue("pfSense", "HostIP");
            url = $"http://*:{IniFileManager.IniReadValue("WebServer", "ListeningPort")}/";
            pageData = "";
        }
        /// <summary>
        /// Credentials are decoded before base.StartAsync, which is what launches ExecuteAsync, so
        /// they are ready before the listener opens.
        /// </summary>
        public override Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                secret = Encoding.UTF8.GetString(Convert.FromBase64String(IniFileManager.IniReadValue("RestAPI", "Secret")));
                apikey = Encoding.UTF8.GetString(Convert.FromBase64String(IniFileManager.IniReadValue("RestAPI", "APIKey")));
            }
            catch (Exception ex)
            {
                // Only the base64 format failure is reported. Any other exception here is
                // swallowed and startup continues.
                if (ex.Message.Contains(@"The input is not a valid Base-64 string"))
                {
                    Console.WriteLine("The APIKey and/or APISecret is not a valid base64 string!\n\n" + ex.Message);
                    WriteToFile("The APIKey and/or APISecret is not a valid base64 string!\n\n" + ex.Message);
                }
            }
            return base.StartAsync(cancellationToken);
        }
        /// <summary>
        /// Each pass ensures the config exists, opens a fresh listener, and serves until
        /// cancellation or an error. It then closes the listener, waits a second and retries.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Service started at: {time}", DateTimeOffset.Now);
                }

                //Checking for the existence of the configuration file and creating the default file and stopping the service Config.ini
                if (pfSense == "")
                {
                    // The stoppingToken parameter is replaced with a token cancelled here, so
                    // WaitAsync, Task.Delay and the loop check below all see cancellation and this
                    // pass ends the execution. Because pfSense is readonly and set in the
                    // constructor, the new file only takes effect after a restart.
                    CancellationTokenSource cts = new CancellationTokenSource();           
                    // BaseDirectory normally ends with a directory separator, which is why plain
                    // concatenation with "Config.ini" forms a valid path.
                    string folder = AppDomain.CurrentDomain.BaseDirectory;
                    CreateDirAndGrantAccess(folder);
                    File.WriteAllText(folder + "Config.ini",
                            "[pfSense]" + Environment.NewLine +
                            "HostIP=192.168.1.1" + Environment.NewLine +
                            "UTCTime=True" + Environment.NewLine + Environment.NewLine +
                            "[RestAPI]" + Environment.NewLine +
                            "Secret=" + Environment.NewLine +
                            "APIKey=" + Environment.NewLine + Environment.NewLine +
                            "[WebServer]" + Environment.NewLine +
                            "ListeningPort=13000" + Environment.NewLine +
                            "Logging=False");
                    stoppingToken = cts.Token;
                    cts.Cancel();
                }
                else
                {
                    // The comparison ignores case. Any other value, including the empty string
                    // returned for a missing key, leaves the flag as it was.
                    if (IniFileManager.IniReadValue("WebServer", "Logging").Equals("true", StringComparison.CurrentCultureIgnoreCase))
                        logging = true;
                    if (IniFileManager.IniReadValue("pfSense", "UTCTime").Equals("true", StringComparison.CurrentCultureIgnoreCase))
                        utcTime = true;
                }

                //The main listener
                try
                {
                    // A new instance is needed on each pass because Close disposes an HttpListener
                    // and it cannot be started again.
                    listener = new HttpListener();
                    listener.Prefixes.Add(url);
                    listener.Start();
                    // The handler loop never returns on its own. WaitAsync lets cancellation
                    // abandon it, and the finally block then closes the listener.
                    await HandleIncomingConnections().WaitAsync(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                }
                catch (HttpListenerException ex)
                {
                    // Errors are told apart only by their message text; any message that matches
                    // neither pattern falls to the last branch.
                    if (ex.Message.Contains(@"Access is denied"))
                    {
                        WriteToFile
                        (
                            "Couldn't listen on port: " + IniFileManager.IniReadValue("WebServer", "ListeningPort") +
                            "\n\n" +
                            "You might forget to do cmd command: netsh http add urlacl url=http://*:" + IniFileManager.IniReadValue("WebServer", "ListeningPort") + "/ user=Everyone" + ex.Message
                        );
                        _logger.LogError("Couldn't listen on port: " + IniFileManager.IniReadValue("WebServer", "ListeningPort") +
                        "\n\n" +
                        "You might forget to do cmd command: netsh http add urlacl url=http://*:" + IniFileManager.IniReadValue("WebServer", "ListeningPort") + "/ user=Everyone" + ex.Message);
                    }
                    else if
                       (
                           ex.Message.Contains(@"Failed to listen on prefix") &&
                           ex.Message.Contains(@"conflicts with an existing")
                       )
                    {
                        WriteToFile
                        (
                            "Couldn't listen on port: " + IniFileManager.IniReadValue("WebServer", "ListeningPort") +
                            "\n\n" +
                            "Port:" + IniFileManager.IniReadValue("WebServer", "ListeningPort") + " is already in use" +
                            ex.Message
                        );
                        _logger.LogError("Couldn't listen on port: " + IniFileManager.IniReadValue("WebServer", "ListeningPort") +
                            "\n\n" +
                            "Port:" + IniFileManager.IniReadValue("WebServer", "ListeningPort") + " is already in use" +
                            ex.Message);
                    }

                    else
                    {
                        WriteToFile
                        (
                            "Couldn't listen on port: " + IniFileManager.IniReadValue("WebServer", "ListeningPort") +
                            "\n\n" +
                            ex.Message
                        );
                        _logger.LogError("Couldn't listen on port: " + IniFileManager.IniReadValue("WebServer", "ListeningPort") +
                        "\n\n" +
                        ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    // Anything else is logged both to file and to the logger, and the outer loop
                    // retries after the delay.
                    WriteToFile("Error: " + ex.ToString());
                    _logger.LogError("Error: " + ex.ToString());
                }
                finally
                {
                    listener?.Close();
                }

                // Throttles rebuilding the listener, so a persistent failure such as a busy port
                // is retried once per second.
                await Task.Delay(1000, stoppingToken);
            }
        }
        /// <summary>
        /// runServer is never set to false, so this loop ends only when an exception escapes, for
        /// example when the listener is closed during a pending GetContextAsync.
        /// </summary>
        private async Task HandleIncomingConnections()
        {
            bool runServer = true;
            // Keep on handling requests
            while (runServer)
            {
                if (listener != null)
                {
                    // Will wait here until we hear from a connection
                    HttpListenerContext ctx = await listener.GetContextAsync();

                    // Peel out the requests and response objects
                    HttpListenerRequest req = ctx.Request;
                    HttpListenerResponse resp = ctx.Response;

                    if (req.Url != null)
                    {
                        // Browsers request /favicon.ico automatically. Skipping it keeps pageData
                        // holding the real caller, while the favicon request still gets a
                        // response.
                        if (req.Url.AbsolutePath != "/favicon.ico")
                        {
                            pageData = req.RemoteEndPoint.Address.ToString();
                            if
                                (
                                _logger.IsEnabled(LogLevel.Information)
                                )
                            {
                                _logger.LogInformation("Request URL: {url}", req.Url.ToString());
                            }
                        }

                        // Only POST bodies are decoded. Other methods just receive pageData.
                        if (req.HttpMethod == "POST")
                        {
                            try
                            {
                                //Receive POST data
                                string text;
                                // The body is read whole, using the encoding the client declared.
                                using (var reader = new StreamReader(req.InputStream,
                                                                    req.ContentEncoding))
                                {
                                    text = reader.ReadToEnd();
                                }

                                //Decoding POST data
                                text = ReverseString(text.Substring(5, text.Length - 5)).Replace("_", "=");
                                // The decoding removes the first 5 characters, reverses the rest,
                                // turns '_' into '=', then drops the 13 characters at positions
                                // 13–25. For example, a 58-character body leaves 53, and 13 head
                                // plus 27 tail gives 40 base64 characters, which decode to 30
                                // bytes. Bodies shorter than 31 characters make Substring throw,
                                // and the catch below handles it.
                                string head = text.Substring(0, 13);
                                string tail = text.Substring(26, text.Length - 26);
                                string base64 = head + tail;
                                // Invalid base64 throws FormatException here, which the
                                // per-request catch logs.
                                byte[] data = Convert.FromBase64String(base64);
                                string decodedString = Encoding.UTF8.GetString(data);

                                //Deserialize data
                                UserData? obj = JsonConvert.DeserializeObject<UserData>(decodedString);

                                // DeserializeObject gives null when the JSON text is the literal
                                // null, and the request is then ignored.
                                if (obj != null)
                                {
                                    //Comparing the IPs
                                    string currentIP = obj.Ip;
                                    // The text "rule does not exists" or "no host connection"
                                    // never equals a real address, so SetIPFor is still called in
                                    // those cases.
                                    string storedIP = GetStoredIPOf(obj.User);
                                    if (currentIP != storedIP)
                                    {
                                        // The combined API reply from SetIPFor is discarded; any
                                        // failure reaches the catch below.
                                        SetIPFor(obj.User, currentIP);
                                        if
                                        (
                                            _logger.IsEnabled(LogLevel.Information)
                                        )
                                        {
                                            _logger.LogInformation("IP change: {storedIP} => {currentIP}", storedIP, currentIP);
                                        }
                                        if
                                            (
                                            logging
                                        )
                                        {
                                            // Reverse DNS is used only to enrich the log line. Any
                                            // parse or lookup failure is ignored and the plain
                                            // address is logged.
                                            string currentIPMod = currentIP;
                                            try
                                            {
                                                IPAddress currentIPCheck = IPAddress.Parse(currentIP);
                                                IPHostEntry iPHostEntry = Dns.GetHostByAddress(currentIPCheck);
                                                if (!iPHostEntry.HostName.Equals(currentIP))
                                                    currentIPMod = currentIP + " (" + iPHostEntry.HostName + ")";
                                            }
                                            catch { }
                                            WriteToFile(
                                            "IP change for [" + obj.User + "]: " + storedIP + " => " + currentIPMod
                                            );
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed request is logged only; the code below still sends it
                                // the pageData response.
                                if
                                    (
                                    _logger.IsEnabled(LogLevel.Information)
                                )
                                {
                                    _logger.LogInformation("Error: {error}", ex.Message);
                                }
                                if
                                    (
                                    logging
                                )
                                {
                                    WriteToFile("Error: " + ex.Message);
                                }
                            }
                        }

                        // Write the response info
                        byte[] responseBytes = Encoding.UTF8.GetBytes(pageData);
                        resp.ContentType = "text/html";
                        resp.ContentEncoding = Encoding.UTF8;
                        // The length is set before the body is written, so the response is sent
                        // with a fixed Content-Length.
                        resp.ContentLength64 = responseBytes.LongLength;

                        // Write out to the response stream (asynchronously), then close it
                        await resp.OutputStream.WriteAsync(responseBytes);
                        // Close flushes and sends the response and releases the connection
                        // context.
                        resp.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Every call re-reads Config.ini through the Win32 profile API. Values that ExecuteAsync
        /// reads on each pass, such as Logging, therefore follow edits to the file.
        /// </summary>
        private class IniFileManager
        {
            public static string ConfigFolder = AppDomain.CurrentDomain.BaseDirectory;

            /// <summary>
            /// kernel32 binds this class to Windows.
            /// </summary>
            [DllImport("kernel32", CharSet = CharSet.Unicode)]
            private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

            public static string IniReadValue(string Section, string Key)
            {
                // Creates the folder and re-grants access on every read, before the file is
                // touched.
                CreateDirAndGrantAccess(ConfigFolder);
                // Values longer than this 255-character buffer are cut off. A missing file,
                // section or key returns the empty default.
                StringBuilder temp = new StringBuilder(255);
                GetPrivateProfileString(Section, Key, "", temp, temp.Capacity, ConfigFolder + "Config.ini");
                return temp.ToString();
            }
        }

        /// <summary>
        /// Reverses UTF-16 code units, which is enough for the ASCII base64 text it gets.
        /// </summary>
        static string ReverseString(string str)
        {
            char[] charArray = str.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }
        /// <summary>
        /// Returns the source address of the first filter rule whose descr contains descriptionPart
        /// as a case-sensitive substring, so "bob" also matches "bobby home". Rules without descr
        /// count as empty and never match a non-empty part.
        /// </summary>
        string GetStoredIPOf(string descriptionPart)
        {
            try
            {
                // If Get_config failed it returns a plain object, and indexing it throws, which
                // the catch turns into "no host connection".
                var jsonObject = Get_config().Result;

                Int32 counter = 0;
                foreach (var entry in jsonObject["data"]["config"]["filter"]["rule"])
                {
                    if
                    (
                        ((string)entry["descr"] ?? "").Contains(descriptionPart)
                    )
                    {
                        return jsonObject["data"]["config"]["filter"]["rule"][counter]["source"]["address"];
                    }
                    counter++;
                }
                // Sentinel text for a user without a matching filter rule.
                return "rule does not exists";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                return "no host connection";
            }
        }
        /// <summary>
        /// Unlike GetStoredIPOf, every matching filter rule and NAT rule is rewritten. The whole
        /// config is then pushed back with config_set and a filter reload is sent. This method has
        /// no catch, so its failures reach the per-request handler.
        /// </summary>
        string SetIPFor(string descriptionPart, string newIP)
        {
            var jsonObject = Get_config().Result;

            Int32 counter;

            counter = 0;
            foreach (var entry in jsonObject["data"]["config"]["filter"]["rule"])
            {
                if
                (
                    ((string)entry["descr"] ?? "").Contains(descriptionPart)
                )
                {
                    jsonObject["data"]["config"]["filter"]["rule"][counter]["source"]["address"] = newIP;
                }
                counter++;
            }

            // The counter restarts so it again mirrors the index of entry within the NAT rule
            // array.
            counter = 0;
            foreach (var entry in jsonObject["data"]["config"]["nat"]["rule"])
            {
                if
                (
                    ((string)entry["descr"] ?? "").Contains(descriptionPart)
                )
                {
                    jsonObject["data"]["config"]["nat"]["rule"][counter]["source"]["address"] = newIP;
                }
                counter++;
            }
            // Both requests are started before either result is awaited, so they can be in flight
            // at the same time.
            Task<string> configSetTask = Api_request("config_set", "", JsonConvert.SerializeObject(jsonObject["data"]["config"]));
            Task<string> filterReloadTask = Api_request("send_event", "[\"filter reload\"]", "", true);
            return configSetTask.Result + " => " + filterReloadTask.Result;
        }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters.
        /// </summary>
        static string Sha256_hash(string value)
        {
            StringBuilder Sb = new StringBuilder();
            Encoding enc = Encoding.UTF8;

            byte[] result = SHA256.Create().ComputeHash(enc.GetBytes(value));
            foreach (byte b in result)
            {
                Sb.Append(b.ToString("x2"));
            }

            return Sb.ToString();
        }
        /// <summary>
        /// Eight characters, each drawn by the cryptographic RNG from a 62-character set of letters
        /// and digits.
        /// </summary>
        static string Generate_Nonce()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvxyzw0123456789";
            return new string(Enumerable.Repeat(chars, 8)
              .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
        }
        /// <summary>
        /// Builds the restapi-auth value apikey:timestamp:nonce:hash, where hash is the SHA-256 of
        /// secret+timestamp+nonce. The timestamp is yyyyMMdd, a literal "Z", then HHmmss, which is
        /// 15 characters.
        /// </summary>
        string Auth_gen(Boolean utc = false)
        {
            string nonce = Generate_Nonce();
            string timestamp;
            // The flag only picks the UTC or the local clock. The "Z" separator appears in both
            // formats.
            if (utc)
                timestamp = DateTime.UtcNow.ToString("yyyyMMdd") + "Z" + DateTime.UtcNow.ToString("HHmmss");
            else
                timestamp = DateTime.Now.ToString("yyyyMMdd") + "Z" + DateTime.Now.ToString("HHmmss");
            string hash = Sha256_hash(secret + timestamp + nonce);
            return (apikey + ":" + timestamp + ":" + nonce + ":" + hash);
        }
        /// <summary>
        /// Fetches the full configuration with config_get and returns the parsed JSON. A null parse
        /// or any failure returns a plain object instead, so callers fail later when they index
        /// into it.
        /// </summary>
        private async Task<dynamic> Get_config()
        {
            try
            {
                string url = "https://" + pfSense + "/restapi/v1/?action=config_get";
                // Create an HttpClient instance
                var handler = new HttpClientHandler();
                var httpClient = new HttpClient(handler);

                // Create the request message
                var request = new HttpRequestMessage(HttpMethod.Get, url);

                // Add the restapi-auth header
                request.Headers.Add("restapi-auth", Auth_gen(utcTime));

                // Send the request
                var response = await httpClient.SendAsync(request);

                // Ensure the request was successful
                response.EnsureSuccessStatusCode();

                // Read the response content as a string
                string content = await response.Content.ReadAsStringAsync();

                // Dispose of the request and response
                request.Dispose();
                response.Dispose();
                handler.Dispose();

                // Return the JSON object
                dynamic jsonObject = JsonConvert.DeserializeObject(content);
                if (jsonObject != null)
                {
                    return jsonObject;
                }
                else
                {
                    return new object();
                }
            }
            catch (Exception ex)
            {
                //Couldn't connect to pfSense host
                //You might forget to encode the APIKey and/or APISecret in base64!

                if (ex.Message.Contains(@"Request headers must contain only ASCII"))
                {
                    // Decoded credentials that contain non-ASCII characters cannot be placed in a
                    // header, and that rejection is what this message check detects.
                    _logger.LogError("Err #2: You might forget to encode the APIKey and/or APISecret in base64! => " + ex.Message);
                }
                else
                {
                    _logger.LogError("Err #2: " + ex.Message);
                }

                return new object();
            }
        }
        /// <summary>
        /// Sends the action as a GET with a body. filterReload chooses the parameters string as the
        /// body, otherwise data is sent. Returns the reply's message field, or an empty string when
        /// the reply parses to null. Non-success status codes throw to the caller.
        /// </summary>
        private async Task<string> Api_request(string action, string parameters, string data, Boolean filterReload = false)
        {
            string url = "https://" + pfSense + "/restapi/v1/?action=" + action;
            var handler = new HttpClientHandler();
            var httpClient = new HttpClient(handler);
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (filterReload)
                request.Content = new StringContent(parameters);
            else
                request.Content = new StringContent(data);
            request.Headers.Add("restapi-auth", Auth_gen(utcTime));
            var response = await httpClient.SendAsync(request);
            // Ensure the request was successful
            response.EnsureSuccessStatusCode();

            // Read the response content as a string
            string content = await response.Content.ReadAsStringAsync();
            request.Dispose();
            response.Dispose();
            handler.Dispose();
            dynamic jsonObject = JsonConvert.DeserializeObject(content);
            if (jsonObject != null)
            {
                return jsonObject["message"];
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Creates the folder if needed and, on Windows only, adds a FullControl allow rule for the
        /// current process user. The rule is inherited by the folder's direct files and subfolders
        /// only, because of NoPropagateInherit.
        /// </summary>
        private static void CreateDirAndGrantAccess(string dir)
        {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            if (!OperatingSystem.IsWindows())
                return;
            DirectoryInfo dInfo = new DirectoryInfo(dir);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            dSecurity.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);
        }
        /// <summary>
        /// Appends a timestamped line to a per-day file under Logs. The date part of the file name
        /// follows the current culture's short date, with '/' replaced by '_'. Failures are only
        /// printed to the console, so callers never see an exception.
        /// </summary>
        private static void WriteToFile(string Message)
        {
            string LogFolderPath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";
            try
            {
                if (!Directory.Exists(LogFolderPath))
                {
                    CreateDirAndGrantAccess(LogFolderPath);
                }
                string filepath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";
                // Both branches write the same single line; the file is either created or appended
                // to.
                if (!File.Exists(filepath))
                {
                    // Create a file to write to.   
                    using (StreamWriter sw = File.CreateText(filepath))
                    {
                        sw.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + Message);
                    }
                }
                else
                {
                    using (StreamWriter sw = File.AppendText(filepath))
                    {
                        sw.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Access-denied errors are recognised by their message text; all others fall
                // through to the numbered message.
                if (ex.Message.Contains(@"Access to the path") && ex.Message.Contains(@"denied"))
                {
                    Console.WriteLine("\nCould not write the log folder: " + LogFolderPath + "\nAccess denied!\n");
                }
                else
                {
                    Console.WriteLine("\nErr #17: " + ex.Message + "\n");
                }
            }
        }
    }
}

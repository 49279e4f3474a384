/*
 * Serves the application's status endpoints: a load-balancer health check, HTML build and assembly
 * listings, downloads of configuration files, and a JSON dump of environment details. Most
 * diagnostic actions are gated by CheckSecret. It admits loopback requests to localhost outright.
 * Otherwise it compares the supplied secret with the ECS task id from container metadata, or with
 * the EC2 instance id after a KMS decrypt. BuildInfo and BuildInfo2 differ only in how they
 * authorize, and both render through BuildInfoImpl. Index combines StorageHealthStatus, C: drive
 * free space and database session state, and answers through the FailedHealthCheck and Ok helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;
using Amazon.S3;
using Amazon.S3.Model;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using zalledor.Authentication;
using zalledor.Services;
using zalledor.Utils;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Net.Http.Headers;
using NHibernate.Linq;
using Metrics = ValdeRo.Config.Utils.Metrics;

namespace zalledor.Controllers
{
    [AccountService]
    [AllowReadOnlyMode]
    [DisableViewResultOverride]
    [IgnoreCorsGate]
    public class StatusController : Controller
    {
        /// <summary>
        /// ContentRootPath from this environment is the base folder for Web.config, the appsettings
        /// files, the build log and the generator folders used below.
        /// </summary>
        private readonly IWebHostEnvironment _HostingEnvironment;
        private readonly DbSessionManager _DbSessionManager;
        private readonly IConfiguration _Configuration;
        private readonly DbDapper _Dapper;
        /// <summary>
        /// Index reads IsHealthy first, so unhealthy storage fails the health check before any disk
        /// or database work.
        /// </summary>
        private readonly StorageHealthStatus _StorageHealthStatus;
        private readonly IHttpClientFactory _ClientFactory;

        public StatusController(IWebHostEnvironment hostingEnvironment, DbSessionManager dbSessionManager, DbDapper dbDapper, IConfiguration configuration, StorageHealthStatus storageHealthStatus, IHttpClientFactory clientFactory)
        {
            _HostingEnvironment = hostingEnvironment;
            _DbSessionManager = dbSessionManager;
            _Configuration = configuration;
            _Dapper = dbDapper;
            _StorageHealthStatus = storageHealthStatus;
            _ClientFactory = clientFactory;
        }

        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowHttpOverride]
        public ActionResult BuildInfo(User currentUser)
        {
            // Users who fail both tests get a 404 result rather than a forbidden result.
            if (!currentUser.IsQuaratiaAccount() && !IsSpecialUser(currentUser))
            {
                return NotFound();
            }

            return BuildInfoImpl();
        }

        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        [AllowHttpOverride]
        public async Task<ActionResult> BuildInfo2(string secret)
        {
            // Exceptions from CheckSecret, such as bad base64 or a failed metadata request, are
            // not caught here and propagate to the pipeline.
            if (!await CheckSecret(secret))
            {
                return NotFound();
            }

            return BuildInfoImpl();
        }

        private ContentResult BuildInfoImpl()
        {
            // With a BaseDirectory such as C:\app\bin\ (trailing separator), FileInfo.Directory is
            // C:\app\bin itself, so mvcAssemblyDir is the base directory without the separator.
            Uri uri = new Uri(AppDomain.CurrentDomain.BaseDirectory);
            FileInfo mvcDirInfo = new FileInfo(uri.LocalPath);
            string mvcAssemblyDir = new Uri(mvcDirInfo.Directory.FullName).LocalPath;
                                                                                     
            StringBuilder sb = new StringBuilder();

            // Two ".." steps climb from the assembly directory to its grandparent: from
            // C:\site\web\bin the file is looked for at
            // C:\site\AxShare.Generator\AxShare.Generator.exe.config.
            FileInfo generatorConfig = new FileInfo(Path.Combine(mvcAssemblyDir, "..", "..", "AxShare.Generator", "AxShare.Generator.exe.config"));
            if (generatorConfig.Exists)
            {
                StreamReader reader = new StreamReader(generatorConfig.OpenRead());
                string line;
                // Both patterns match only single-line entries with this exact spacing and "/>"
                // directly after the closing quote. Any other layout leaves the value null, which
                // AppendFormat prints as an empty string.
                Regex rxRdVersion = new Regex("^\\s+<add key=\"ResourcesDirVersion\" value=\"(\\d+)\"/>");
                Regex rxGenVersion = new Regex("^\\s+<add key=\"GeneratorName\" value=\"(\\w+)\"/>");
                string version = null;
                string genVersion = null;
                while ((line = reader.ReadLine()) != null)
                {
                    Match match = rxRdVersion.Match(line);
                    if (match.Success)
                    {
                        version = match.Groups[1].ToString();
                    }
                    else
                    {
                        match = rxGenVersion.Match(line);
                        if (match.Success)
                        {
                            genVersion = match.Groups[1].ToString();
                        }
                        // The stop test sits in the else branch, so once both values are known the
                        // loop ends on the next line that is not a ResourcesDirVersion entry.
                        if (genVersion != null && version != null)
                        {
                            break;
                        }
                    }
                }

                reader.Close();
                sb.AppendFormat("<p> Generator name: {0}, version: {1}", genVersion, version);
            }
            else
            {
                sb.Append("<p> No AxShare.Generator.exe.config????");
            }

            sb.Append("<table>");

            // StartsWith here is case-sensitive, and "Microsoft" has no trailing dot, so any DLL
            // whose name begins with that word is left out of the table.
            string[] excludeDllPrefixes = new string[] { "System.", "Microsoft" };
            var extraDlls = new List<FileInfo>();

            foreach (string fileName in Directory.GetFiles(mvcAssemblyDir, "*.dll"))
            {
                FileInfo fi = new FileInfo(fileName);
                bool exclude = false;
                foreach (string prefix in excludeDllPrefixes)
                {
                    // The assignment inside the condition leaves exclude true when a prefix
                    // matches and the loop breaks; if no prefix matches, the last comparison
                    // leaves it false.
                    if ((exclude = fi.Name.StartsWith(prefix)))
                    {
                        break;
                    }
                }

                if (!exclude)
                {
                    extraDlls.Add(fi);
                }
            }

            foreach (FileInfo fi in extraDlls.OrderBy(x => x.Name))
            {
                // Integer division truncates the size: 1,500 bytes shows as 1 KB and anything
                // under 1,024 bytes as 0 KB.
                sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2} KB</td></tr>\n", fi.Name, fi.LastWriteTime, fi.Length / 1024);
            }

            sb.Append("</table>");

            FileInfo buildInfo = new FileInfo(Path.Combine(_HostingEnvironment.ContentRootPath, "axshareRepoLog.txt"));

            // When the log file is absent, pre starts as the text "False", and that text heads the
            // page.
            string pre = buildInfo.Exists.ToString();

            if (buildInfo.Exists)
            {
                StreamReader buildInfoReader = new StreamReader(buildInfo.OpenRead());
                pre = buildInfoReader.ReadToEnd();
                // CRLF is collapsed to LF first so the next replace does not leave a stray
                // carriage return: "a\r\nb" becomes "a\nb" and then "a<br>\nb".
                pre = pre.Replace("\r\n", "\n");
                pre = pre.Replace("\n", "<br>\n");

                // DateTime.ToString() formats the timestamp in the current culture.
                pre = "build.info write time (UTC): " + buildInfo.LastWriteTimeUtc.ToString() + "<br>" + pre;

                buildInfoReader.Close();
            }

            // The page order is build log first, then the generator line and DLL table, then the
            // resource cache list.
            pre += sb.ToString();

            pre += "<br/><br/><br/>Cached Resources for " + Environment.MachineName + ":<br/> ";

            sb = new StringBuilder();

            var sorted = PrototypeController.ResourceCacheFiles();

            // Entries are emitted in reverse default string order, one per line with a break tag.
            foreach (string s in sorted.OrderByDescending(s => s))
            {
                sb.AppendLine(s + "<br/>");
            }

            pre += sb.ToString();

            string html = $"\r\n<html><body>\r\n{pre}\r\n</body></html>\r\n";

            return Content(html, "text/html");
        }

        /// <summary>
        /// Tells load balancer(s) if / when server should receive traffic.
        ///
        /// 200 = ok
        /// 500 = not ok
        /// </summary>
        /// <returns></returns>
        [AllowHttpOverride]
        public async Task<ActionResult> Index()
        {
            // Storage state is checked before disk and database, so a storage failure
            // short-circuits the other checks.
            if (!_StorageHealthStatus.IsHealthy)
            {
                return FailedHealthCheck();
            }

            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // Only a ready drive named exactly C:\ is examined; on a host with no such drive
                // the disk check is skipped and never fails.
                if (drive.IsReady && drive.Name == @"C:\")
                {
                    // Two integer divisions turn bytes into whole mebibytes: 5,368,709,120 bytes
                    // gives 5120.
                    long freeMegaByte = drive.TotalFreeSpace / 1024 / 1024;

                    // The header is set before the threshold test, so it is present on both
                    // passing and failing responses.
                    Response.Headers["AxshareInfo"] = freeMegaByte.ToString();

                    // About one request in thirty records the free-space metric, since Next() % 30
                    // is zero for roughly a thirtieth of values.
                    if ((Random.Shared.Next() % 30) == 0)
                    {
                        await Metrics.LogMetricAsync("AxShare/Stats", "FreeDiskSpace", "Megabytes", freeMegaByte);
                    }
                
                    // The comparison is strict: free space equal to the configured minimum still
                    // passes.
                    if (freeMegaByte < AxConfig.Current.MinFreeDiskSpaceMb)
                    {
                        Log.Warn($"Free disk space {freeMegaByte}");
                        return FailedHealthCheck();
                    }
                }
            }

            try
            {
                // Current() may throw, and that case is handled by the catch below as a failed
                // check.
                NHibernate.ISession dbSession = _DbSessionManager.Current();

                // Only a Broken connection fails the check; Closed, Open and other states pass.
                if (dbSession.Connection.State == ConnectionState.Broken)
                {
                    Log.Warn($"Db state {dbSession.Connection.State}");
                    return FailedHealthCheck();
                }
            }
            catch (Exception e)
            {
                // The exception is logged under a fresh id, which is not returned to the caller.
                Log.LogExceptionWithId(Guid.NewGuid(), e);
                return FailedHealthCheck();
            }

            return Ok();
        }

        bool IsSpecialUser(User user)
        {
            return SupportController.IsSpecialUser(user, _Dapper, false, false, false);
        }

        private bool IsLocalRequest()
        {
            // A request with no remote address is never treated as local.
            IPAddress remote = HttpContext.Connection.RemoteIpAddress;
            if (remote == null)
                return false;
            // An IPv4 loopback that arrives as an IPv4-mapped IPv6 address is converted first so
            // IsLoopback recognizes it.
            if (remote.IsIPv4MappedToIPv6)
                remote = remote.MapToIPv4();
            // Both conditions must hold: the Host header must be exactly "localhost", so a
            // loopback call that names the host numerically is not local.
            return Request.Host.Host == "localhost" && IPAddress.IsLoopback(remote);
        }

        private async Task<bool> CheckSecret(string secret)
        {
            // Local requests skip the secret entirely, even when it is null or empty.
            if (IsLocalRequest())
                return true;

            if (string.IsNullOrEmpty(secret))
                return false;

            string hostDll;

            // Only the exact string "true" selects the container path; any other value falls
            // through to the KMS path.
            if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            {
                string uriv4 = Environment.GetEnvironmentVariable("ECS_CONTAINER_METADATA_URI");

                // Without a metadata URI variable, the fixed task metadata v2 endpoint is used.
                // Otherwise "/task" is appended to the supplied URI to reach the task document.
                if (string.IsNullOrEmpty(uriv4))
                {
                    Log.Info("Fargate container");
                    uriv4 = "http://169.254.170.2/v2/metadata";
                }
                else
                {
                    Log.Info("EC2 container");
                    uriv4 = uriv4 + "/task";
                }

                HttpClient client = _ClientFactory.CreateClient();

                string json = await client.GetStringAsync(uriv4);

                // Group 2 is the task id after an optional cluster segment. For a TaskARN ending
                // in task/mycluster/abc123, group 1 is "mycluster/" and group 2 is "abc123".
                // Spaces are stripped from the JSON first, so formatting such as "TaskARN": "..."
                // still matches.
                Regex rx = new Regex("\"TaskARN\":\"arn:aws:ecs:.+:\\d+:task/([a-zA-z0-9\\-]+/)?([0-9a-f\\-]+)\"");

                Match match = rx.Match(json.Replace(" ", ""));

                // The secret is trimmed, but the comparison is exact and case-sensitive; a missing
                // TaskARN fails the check.
                if (match.Success && secret.Trim()==match.Groups[2].Value)
                {
                    return true;
                }

                return false;
            }

            // Outside containers the secret must be base64 KMS ciphertext.
            // Convert.FromBase64String throws FormatException on other input, and the exception
            // propagates to the calling action. The KMS client is fixed to the us-east-1 region.
            var kms = new AmazonKeyManagementServiceClient(Amazon.RegionEndpoint.USEast1);

            DecryptResponse decryptResult = await kms.DecryptAsync(
                new DecryptRequest {CiphertextBlob = new MemoryStream(Convert.FromBase64String(secret))});

            string decrypted = Encoding.UTF8.GetString(decryptResult.Plaintext.ToArray());

            HttpClient httpClient = _ClientFactory.CreateClient();

            // The EC2 instance metadata service supplies this host's instance id. The decrypted
            // plaintext must equal it exactly, with no trimming.
            hostDll = await httpClient.GetStringAsync("http://169.254.169.254/latest/meta-data/instance-id");

            return decrypted == hostDll;
        }

        [Authentication(AuthenticationRole.User)]
        public ActionResult MySql(User currentUser)
        {
            // Access requires either a local request or a special user; everyone else gets the
            // Show_NotFound view.
            if (!(IsLocalRequest() || IsSpecialUser(currentUser)))
            {
                return View("Show_NotFound");
            }

            // False is the same argument Details passes for its ReadWriteDbStatus entry.
            string cs = AxConfig.Current.GetConnectionString(false);

            return Content(
                        "\r\n"+
                        "<html>\r\n" +
                        "    <body> \r\n" +
                        "        <div style=\"white-space: pre-wrap; font-family:monospace\">\r\n" +
                        "            Connection string: <span>"+cs+"</span> <br />\r\n" +
                        "        </div>\r\n" +
                        "    </body>\r\n" +
                        "</html>");
        }

        [AllowHttpOverride]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public async Task<IActionResult> WebConfig(string secret)
        {
            // Failures inside CheckSecret are logged under a new id and then rethrown unchanged.
            try
            {
                if (!await CheckSecret(secret))
                {
                    return this.NotFound();
                }

                // The file's existence is not checked here; PhysicalFileResult only reads it when
                // the result executes, outside this try block.
                return new PhysicalFileResult(Path.Combine(_HostingEnvironment.ContentRootPath, "Web.config"),
                    "text/xml");
            }
            catch (Exception e)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), e);
                throw;
            }
        }

        [AllowHttpOverride]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public async Task<IActionResult> AppSettings(string secret, string environment)
        {
            // The name is built before the secret check: a null or empty environment gives
            // appsettings.json, and "Production" gives appsettings.Production.json.
            string appsetings = string.IsNullOrEmpty(environment) ? "appsettings.json" : $"appsettings.{environment}.json";
            try
            {
                if (!await CheckSecret(secret))
                {
                    return NotFound();
                }

                // This rejects environment values that carry directory parts. For "../x" the name
                // is "appsettings.../x.json", GetFileName yields "x.json", and the mismatch
                // returns 404.
                if (Path.GetFileName(appsetings) != appsetings)
                {
                    return NotFound();
                }

                return new PhysicalFileResult(Path.Combine(_HostingEnvironment.ContentRootPath, appsetings),
                    "application/json");
            }
            catch (Exception e)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), e);
                throw;
            }
        }

        /// <summary>
        /// Takes the second semicolon-separated segment and strips a case-sensitive "Data Source="
        /// prefix: "Server=a;Data Source=db1;Port=3306" gives Host "db1". A string with one segment
        /// throws IndexOutOfRangeException, which Details swallows, leaving its entry null.
        /// </summary>
        public static object GetDbPoolInfo(string connectionString)
        {
            var pos = connectionString.Split(';');
            var dbHost = pos[1].Replace("Data Source=", "");

            return new {Host = dbHost};
        }

        [AllowHttpOverride]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public async Task<IActionResult> Details(string secret)
        {
            if (!await CheckSecret(secret))
            {
                return NotFound();
            }

            // The as cast also yields null when Current is some other configuration type, and that
            // case takes the same 500 path.
            var config = AxConfig.Current as PublicConfiguration;

            if (config == null)
            {
                return StatusCode(500, "AxConfig.Current is null");
            }


            // can throw if called without context
            try
            {
                // The returned sessions are not used.
                Db.CreateReadSession();
            }
            catch
            {
            }

            try
            {
                Db.CreateSession();
            }
            catch
            {
            }

            object readWriteDb = null;

            try
            {
                readWriteDb = StatusController.GetDbPoolInfo(config.GetConnectionString(false));
            }
            catch
            {
            }

            object readOnlyDb = null;

            try
            {
                readOnlyDb = StatusController.GetDbPoolInfo(config.GetConnectionString(true));
            }
            catch
            {
            }


            bool hasAwsIamSecret = false;

            try
            {
                // The flag becomes true if either key holds a non-empty value.
                hasAwsIamSecret |= !string.IsNullOrEmpty(_Configuration["AwsAccessKey"]);
                hasAwsIamSecret |= !string.IsNullOrEmpty(_Configuration["AwsSecretKey"]);
            }
            catch
            {
            }

            // Where is lazy, so unset bucket names are filtered out as the loop below enumerates
            // them.
            IEnumerable<string> buckets = new[]
            {
                config.S3CacheBucket,
                config.S3ContentBucket,
                config.S3FbImgPreupload,
                config.S3FbImgPersist,
                config.S3ResourcesBucket,
                config.S3RpFileBucket,
                config.S3StaticBucket,
                config.S3UserContentBucket,
                config.VersionsDataBucket,
                config.VersionsManifestBucket,
                config.VersionsPreUploadBucket
            }.Where(b => !string.IsNullOrEmpty(b));

            Dictionary<string, string> s3BucketToRegion = new Dictionary<string, string>();

            // Buckets are queried one at a time, each with its own client that is disposed
            // afterward. A failure records "ERROR" for that bucket without stopping the rest, and
            // a repeated bucket name keeps only its last result.
            foreach (var bucket in buckets)
            {
                try
                {
                    using (IAmazonS3 s3Client = AwsHelpers.S3Client())
                    {
                        GetBucketLocationResponse location = await s3Client.GetBucketLocationAsync(bucket);
                        s3BucketToRegion[bucket] = location.Location.ToString();
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                    s3BucketToRegion[bucket] = "ERROR";
                }
            }

            // Each bucket appears as "region> bucket". The sso entry maps every SsoId enum value
            // to its URL for the current request.
            return Json(new
            {
                EnvName = _HostingEnvironment.EnvironmentName,
                AxShareHost = config.AxShareHost,
                AxShareHostUrl = config.AxShareHostUrl,
                AxShareHostUrlSecure = config.AxShareHostSecureUrl,
                ASHost = config.AccountServiceHost,
                ASHostUrl = config.AccountServiceUrl,
                ASHostUrlSecure = config.AccountServiceSecureUrl,

                AxSitesDomain = config.AxSitesPrototypeDomain,
                AxSitesFramedDomain = config.AxSitesFramedPrototypeDomain,
                GeneratorHost = config.GeneratorHost,
                ASOnlyMode = config.AccountServiceOnly,
                UseExtraRules = config.PasswordUseExtraRules,
                ReadWriteDbStatus = readWriteDb,
                ReadOnlyDbStatus = readOnlyDb,

                readOnlyMode = config.ReadOnlyMode,
                readOnlyMessage = config.ReadOnlyMessage,
                managePageMessage = config.ManagePageMessage,

                useAwsIamSecret = hasAwsIamSecret,

                xRegionS3 = new
                {
                    proxyLevel = config.XRegionS3ProxyingLevel,
                    bucketsToRegions = s3BucketToRegion.Select(x => x.Value + "> " + x.Key).ToArray(),
                    possibleGenerators = config.GetAllGenerators(_HostingEnvironment.ContentRootPath).Select(kv => kv.Key.ToString() + " : " + kv.Value).ToList()
                },

                sso = Enum.GetValues<SsoId>().ToDictionary(ssoId => ssoId.ToString(), ssoId => ssoId.ToUrl(HttpContext)),

                VNextUrl = _Configuration["VNextUrl"],
                UserAgent = config.InternalUserAgent,
                ThreadCount = Process.GetCurrentProcess().Threads.Count,

                dotnet = new 
                {
                    osInfo = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                    frameworkInfo = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
                    version = Environment.Version.ToString()
                }
            });
        }

        [AllowHttpOverride]
        [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
        public async Task<ActionResult> GeneratorConfig(string secret, string generatorFullName)
        {
            if (!await CheckSecret(secret))
            {
                return NotFound();
            }

            // The name is joined to the parent of the content root. A null name makes Path.Combine
            // throw ArgumentNullException.
            string genPathName = Path.Combine(_HostingEnvironment.ContentRootPath, "..", generatorFullName);

            // A missing folder yields a 200 text response naming the full path. The config file
            // inside an existing folder is not checked for existence.
            if (!Directory.Exists(genPathName))
            {
                return Content(genPathName + " not found");
            }

            return new PhysicalFileResult(Path.Combine(genPathName, "AxShare.Generator.exe.config"),
                "text/xml");
        }

        [AllowHttpOverride]
        public NoContentResult TestException(string msg)
        {
            try
            {
                // ThrowException always throws, so control always moves to the catch block, and
                // the exception is rethrown after logging.
                ThrowException(msg);
            }
            catch (Exception e)
            {
                // The marker messages interleave with the two logging calls, so each call's output
                // sits between known lines.
                Log.Error("one");
                Log.Error(e);
                Log.Error("two");
                Log.LogExceptionWithId(Guid.NewGuid(), e);
                Log.Error("three");
                throw;
            }

            return NoContent();
        }

        private void ThrowException(string msg)
        {
            // Throwing from a local function adds a frame for that function to the stack trace.
            ThrowExceptionHelper();

            void ThrowExceptionHelper()
            {
                throw new Exception(msg);
            }
        }
        /// <summary>
        /// Produces a 500 response with the body "Not Ok"; Index uses it for every failing check.
        /// </summary>
        internal static ActionResult FailedHealthCheck()
        {
            return new ContentResult
            {
               Content = "Not Ok",
               StatusCode = Microsoft.AspNetCore.Http.StatusCodes.Status500InternalServerError
            };
        }

        /// <summary>
        /// This static method hides the inherited Ok(), so Ok() calls in this class return a
        /// ContentResult with the body "ok". No status code is set on it, so it goes out as 200.
        /// </summary>
        internal static ActionResult Ok()
        {
            return new ContentResult
            {
                Content = "ok"
            };

        }
    }
}

using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    /// <summary>
    /// The server stand-in: the endpoints RestManager calls, over a Store loaded from seed.json.
    /// Old API (services/rest) users are found by the SecureKey header, new API (rest) users by
    /// Authorization: Basic securekey:mobiletoken, the database list by the Auth0Session header (or
    /// sessionId) of a session opened by api/auth/mobile.
    /// </summary>
    public static partial class ServerStandIn
    {
        /// <summary>Starts the server on url (port 0 picks a free port, see Address) with the store of seedPath (default: seed.json beside the program).</summary>
        public static WebApplication Start(string url, string seedPath = null)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var store = Store.Load(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            var dbs = new Databases();
            builder.Services.AddSingleton(store);
            builder.Services.AddSingleton(dbs);
            var app = builder.Build();
            Map(app, store, dbs);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        public static void Stop(WebApplication app)
        {
            app.StopAsync().GetAwaiter().GetResult();
            string folder = app.Services.GetRequiredService<Databases>().Folder;
            ((IDisposable)app).Dispose();
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>The address the server listens on, e.g. http://127.0.0.1:5099.</summary>
        public static string Address(WebApplication app)
            => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();

        public static Store StoreOf(WebApplication app) => app.Services.GetRequiredService<Store>();

        static void Map(WebApplication app, Store s, Databases dbs)
        {
            MapOrders(app, s);
            MapCycleCounts(app, s);
            MapTransferOrders(app, s);
            MapMove(app, s);
            MapStock(app, s);
            MapReceiving(app, s);

            app.MapPut("/api/auth/mobile", async (HttpContext c) =>
            {
                JToken body = await Body(c);
                string name = (string)Get(body, "username"), hash = Sha1((string)Get(body, "password") ?? "");
                lock (s)
                {
                    var user = s.users.FirstOrDefault(u => u.userloginname == name && u.userpassword == hash);
                    return user == null ? Json(new { error = "Invalid username or password", status = "error", session = (object)null }) : Session(s, user);
                }
            });

            app.MapGet("/api/auth/sso/status", (string subdomain) =>
            {
                lock (s)
                {
                    var t = Tenant(s, subdomain);
                    return Json(new { body = t == null ? null : new { t.domain, t.clientid, t.organizationid } });
                }
            });

            app.MapGet("/api/auth/sso/mobile", (string subdomain, string idToken, string nonce) =>
            {
                lock (s)
                {
                    var t = Tenant(s, subdomain);
                    string email = t == null ? null : IdTokenEmail(t, idToken, nonce);
                    var user = email == null ? null : s.users.FirstOrDefault(u => string.Equals(u.useremail, email, StringComparison.OrdinalIgnoreCase));
                    return user == null ? Json(new { error = "Single sign-on refused", status = "error", session = (object)null }) : Session(s, user);
                }
            });

            Delegate databases = (HttpContext c) =>
            {
                var q = c.Request.Query;
                string sid = c.Request.Headers["Auth0Session"].ToString();
                if (string.IsNullOrEmpty(sid))
                {
                    sid = q["sessionId"];
                }
                lock (s)
                {
                    if (sid == null || !s.sessions.ContainsKey(sid))
                    {
                        return Unauthorized();
                    }
                    object Entry(string db, string versionKey)
                    {
                        var b = dbs.Get(s, db);
                        bool current = int.TryParse(q[versionKey], out int v) && v == b.Version;
                        return new { error = (string)null, status = "1", database = current ? "" : $"{c.Request.Scheme}://{c.Request.Host}/files/{b.FileName}", databaseMD5 = b.MD5, changesonly = false };
                    }
                    return Json(new { coredata = Entry("zen_core", "coreversion"), referencedata = Entry("zen_reference", "referenceversion"), invdata = Entry("zen_inventory", "inventoryversion") });
                }
            };
            app.MapGet("/services/rest/users/dbs", databases);
            // RestManager's one-shot flag can be used up by another public call, which sends this
            // request to the bare URL instead.
            app.MapGet("/users/dbs", databases);

            app.MapGet("/files/{name}", (string name) =>
            {
                string path = Path.Combine(dbs.Folder, Path.GetFileName(name));
                return name.EndsWith(".gz") && File.Exists(path) ? Results.File(path, "application/gzip") : Error(404, "not_found", "No such file");
            });

            app.MapPut("/services/rest/users/{id:int}/changewarehouse/{whid:int}", (HttpContext c, int id, int whid) =>
            {
                lock (s)
                {
                    var me = OldApiUser(s, c);
                    if (me == null)
                    {
                        return Unauthorized();
                    }
                    var user = s.users.FirstOrDefault(u => u.userid == id);
                    if (user == null || !s.warehouses.Any(w => w.whid == whid))
                    {
                        return Error(404, "not_found", user == null ? "User not found" : "Warehouse not found");
                    }
                    if (user != me && !HasRole(s, me, "ADMIN"))
                    {
                        return Error(403, "forbidden", "Not allowed to change another user's warehouse");
                    }
                    user.whid = whid;
                    return Json(new { user.userid, user.whid });
                }
            });

            app.MapPost("/services/rest/receiving/process", async (HttpContext c) =>
            {
                JToken body = await Body(c);
                lock (s)
                {
                    var me = OldApiUser(s, c);
                    if (me == null)
                    {
                        return Unauthorized();
                    }
                    byte[] gzip;
                    try
                    {
                        gzip = Convert.FromBase64String((string)Get(body, "data") ?? "");
                    }
                    catch (FormatException)
                    {
                        return Error(400, "bad_data", "data is not base64");
                    }
                    if (gzip.Length == 0 || Databases.Hex(MD5.HashData(gzip)) != (string)Get(body, "checkSum"))
                    {
                        return Error(400, "checksum", "Checksum does not match the data");
                    }
                    string path = dbs.Unpack(gzip);
                    try
                    {
                        var result = ApplyInventoryChanges(s, path);
                        return result == null ? Error(400, "unknown_item", "A received line names an unknown item or location") : Json(result);
                    }
                    finally
                    {
                        File.Delete(path);
                    }
                }
            });
        }

        #region helpers
        public static string Sha1(string text) => Databases.Hex(SHA1.HashData(Encoding.UTF8.GetBytes(text)));

        static IResult Json(object o, int status = 200)
            => Results.Text(JsonConvert.SerializeObject(o), "application/json", Encoding.UTF8, status);

        static IResult Error(int status, string code, string message, string parameter = null)
            => Json(new { code, message, parameter }, status);

        /// <summary>What the server answers a missing or unknown key with: a JSON body holding 401.</summary>
        static IResult Unauthorized() => Json(new { status = 401, error = "Unauthorized" }, 401);

        static async Task<JToken> Body(HttpContext c)
        {
            string text = await new StreamReader(c.Request.Body).ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? new JObject() : JToken.Parse(text);
        }

        /// <summary>A member of a request body, by name in any case (Newtonsoft writes the C# names).</summary>
        static JToken Get(JToken o, string name)
            => (o as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);

        static User OldApiUser(Store s, HttpContext c)
        {
            string key = c.Request.Headers["SecureKey"];
            return string.IsNullOrEmpty(key) ? null : s.users.FirstOrDefault(u => u.securekey == key);
        }

        /// <summary>The user of a new-API request: Authorization "Basic base64(securekey:mobiletoken)" and X-ZenMobileAuth: 1.</summary>
        static User NewApiUser(Store s, HttpContext c)
        {
            string auth = c.Request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Basic ") || c.Request.Headers["X-ZenMobileAuth"] != "1")
            {
                return null;
            }
            string pair;
            try
            {
                pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6)));
            }
            catch (FormatException)
            {
                return null;
            }
            return s.users.FirstOrDefault(u => !string.IsNullOrEmpty(u.securekey) && pair == u.securekey + ":" + u.mobiletoken);
        }

        /// <summary>Old-API warehouse mini: {whid, whname}.</summary>
        static object WarehouseMini(Store s, int whid) => new { whid, whname = s.warehouses.FirstOrDefault(w => w.whid == whid)?.whname };

        /// <summary>Old-API user mini: {userid, username}; userid 0 for none.</summary>
        static object UserMini(Store s, int userid) => new { userid, username = s.users.FirstOrDefault(u => u.userid == userid)?.userloginname };

        /// <summary>A stock line's expiry, null when it has none.</summary>
        static DateTime? Expiry(InvItem line) => line.expirydate == DateTime.MinValue ? null : line.expirydate;

        static List<Role> RolesOf(Store s, User u)
            => s.userroles.Where(ur => ur.userid == u.userid).Join(s.roles, ur => ur.roleid, r => r.roleid, (ur, r) => r).ToList();

        static bool HasRole(Store s, User u, string code) => RolesOf(s, u).Any(r => r.rolecode == code);

        static SsoTenant Tenant(Store s, string subdomain)
            => s.ssotenants.FirstOrDefault(t => string.Equals(t.subdomain, subdomain, StringComparison.OrdinalIgnoreCase));

        /// <summary>Opens a session for the user and answers it as ZenSessionResponse (ids as strings).</summary>
        static IResult Session(Store s, User u)
        {
            string id = Guid.NewGuid().ToString("N");
            s.sessions[id] = u.userid;
            var user = new
            {
                userid = u.userid.ToString(),
                username = u.userloginname,
                whid = u.whid.ToString(),
                customerid = s.company.companyid.ToString(),
                roles = RolesOf(s, u).Select(r => new { r.roleid, r.rolecode, r.rolename }),
            };
            return Json(new { error = (string)null, status = "success", session = new { id, user } });
        }

        /// <summary>
        /// The e-mail of a valid id token of the tenant: HS256-signed with the client secret, issued
        /// by https://{domain}/ for the client id, not expired, carrying the sign-in's nonce.
        /// </summary>
        static string IdTokenEmail(SsoTenant t, string idToken, string nonce)
        {
            string[] parts = (idToken ?? "").Split('.');
            if (parts.Length != 3 || string.IsNullOrEmpty(t.clientsecret))
            {
                return null;
            }
            try
            {
                var header = JObject.Parse(Encoding.UTF8.GetString(Base64Url(parts[0])));
                var claims = JObject.Parse(Encoding.UTF8.GetString(Base64Url(parts[1])));
                byte[] signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(t.clientsecret), Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
                JToken aud = claims["aud"];
                bool audience = aud is JArray a ? a.Any(x => (string)x == t.clientid) : (string)aud == t.clientid;
                bool valid = (string)header["alg"] == "HS256" && CryptographicOperations.FixedTimeEquals(signature, Base64Url(parts[2]))
                    && audience && (string)claims["iss"] == $"https://{t.domain}/" && (string)claims["nonce"] == nonce
                    && DateTimeOffset.FromUnixTimeSeconds((long)claims["exp"]) > DateTimeOffset.UtcNow;
                return valid ? (string)claims["email"] : null;
            }
            catch (Exception e) when (e is FormatException || e is JsonException || e is ArgumentException)
            {
                return null;
            }
        }

        static byte[] Base64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
        #endregion
    }
}

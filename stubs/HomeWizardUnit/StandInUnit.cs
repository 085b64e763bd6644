/*
 * Stand-in for a HomeWizard unit, a device this machine lacks, so the driver's own code can run
 * against it. It serves the HTTP API the driver calls on ADDRESS:80 (v1) and ADDRESS:443 (v2, with
 * a self-signed certificate made at start), from state that its user changes through command:
 * press, state JSON, v1 on|off, lock on|off, revoke. With advertise it publishes itself by mDNS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

using Makaretu.Dns;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace HomeWizardStandIn
{
    public class StandInUnit : IDisposable
    {
        public const string cCommands = "commands: press | state JSON | v1 on|off | lock on|off | revoke | quit";
        public const string cService = "_hwenergy._tcp";
        public const int cPressSeconds = 30;

        readonly string address, serial, productType, productName;
        readonly bool advertise;
        readonly object sync = new object();
        readonly HashSet<string> tokens = new HashSet<string>();
        JsonObject state = new JsonObject();
        bool powerOn, locked, v1On = true;
        DateTime pressedUtc = DateTime.MinValue;
        WebApplication app;
        ServiceDiscovery discovery;

        public StandInUnit(string address, string serial, string productType, string productName, bool advertise)
        {
            this.address = address;
            this.serial = serial;
            this.productType = productType;
            this.productName = productName ?? productType;
            this.advertise = advertise;
        }

        public void Start()
        {
            IPAddress ip = IPAddress.Parse(address);
            X509Certificate2 certificate = makeCertificate(ip);
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(ip, 80);
                k.Listen(ip, 443, l => l.UseHttps(certificate));
            });
            app = builder.Build();
            app.MapGet("/api/device", () => Results.Json(new
            {
                serial_number = serial,
                product_type = productType,
                product_name = productName,
                firmware_version = "1.00",
                api_version = "v2"
            }));
            app.MapPost("/api/", () => pair());
            foreach (string v in new[] { "v1", "v2" })
            {
                app.MapGet("/api/" + v + "/state", (HttpRequest r) => answer(r, () => Results.Text(state.ToJsonString(), "application/json")));
                app.MapGet("/api/" + v + "/features", (HttpRequest r) => answer(r, () => Results.Json(new { power_on = powerOn, cycles = locked })));
                app.MapPut("/api/" + v + "/features", async (HttpRequest r) =>
                {
                    JsonNode body = JsonNode.Parse(await new System.IO.StreamReader(r.Body).ReadToEndAsync());
                    return answer(r, () => setFeatures(body));
                });
            }
            app.StartAsync().GetAwaiter().GetResult();
            if (advertise) publish(ip);
        }

        /// <summary>
        /// The guard every state and features path passes: v2 needs a token that was given out,
        /// v1 answers 403 while it is switched off.
        /// </summary>
        IResult answer(HttpRequest request, Func<IResult> reply)
        {
            lock (sync)
            {
                bool v2 = request.Path.Value.StartsWith("/api/v2/");
                string authorization = request.Headers.Authorization.ToString();
                if (v2 && !(authorization.StartsWith("Bearer ") && tokens.Contains(authorization.Substring(7)))) return Results.StatusCode(401);
                if (!v2 && !v1On) return Results.StatusCode(403);
                return reply();
            }
        }

        IResult setFeatures(JsonNode body)
        {
            bool? on = body?["power_on"]?.GetValue<bool>();
            if (!on.HasValue) return Results.StatusCode(400);
            // The lock keeps the socket on: switching it off is refused.
            if (!on.Value && locked) return Results.StatusCode(400);
            powerOn = on.Value;
            return Results.Json(new { power_on = powerOn, cycles = locked });
        }

        IResult pair()
        {
            lock (sync)
            {
                if (DateTime.UtcNow - pressedUtc > TimeSpan.FromSeconds(cPressSeconds)) return Results.StatusCode(403);
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                tokens.Add(token);
                return Results.Json(new { serial = token });
            }
        }

        /// <summary>
        /// Runs one command line and returns what to print.
        /// </summary>
        public string command(string line)
        {
            string[] parts = (line ?? string.Empty).Trim().Split(' ', 2);
            string argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            lock (sync)
            {
                switch (parts[0])
                {
                    case "press":
                        pressedUtc = DateTime.UtcNow;
                        return "button pressed, pairing open for " + cPressSeconds + " s";
                    case "state":
                        if (JsonNode.Parse(argument) is not JsonObject o) return "state must be a JSON object";
                        state = o;
                        return "state " + state.ToJsonString();
                    case "v1" when argument == "on" || argument == "off":
                        v1On = argument == "on";
                        return "v1 " + argument;
                    case "lock" when argument == "on" || argument == "off":
                        locked = argument == "on";
                        return "lock " + argument;
                    case "revoke":
                        tokens.Clear();
                        return "tokens revoked";
                    default:
                        return cCommands;
                }
            }
        }

        void publish(IPAddress ip)
        {
            var profile = new ServiceProfile(productType + "-" + serial, cService, 80, new[] { ip });
            profile.AddProperty("serial", serial);
            profile.AddProperty("product_type", productType);
            profile.AddProperty("product_name", productName);
            discovery = new ServiceDiscovery();
            discovery.Advertise(profile);
            discovery.Announce(profile);
        }

        static X509Certificate2 makeCertificate(IPAddress ip)
        {
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + ip, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(ip);
                request.CertificateExtensions.Add(names.Build());
                using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
            }
        }

        public void Dispose()
        {
            discovery?.Dispose();
            app?.StopAsync().GetAwaiter().GetResult();
            app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
}

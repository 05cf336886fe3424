// Stand-in for the ad network's servers (the banner server's Serve2 and the interstitial server's
// ServeInt): serves the ads of its own data file, ads.json, in turn per hostAppId, answers the log
// requests with "OK" and the ads' image addresses with a blank PNG. It answers by path, so the
// library's fixed host names reach it through the standard proxy setting. Each request is printed.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace AdServer
{
    /// <summary>
    /// The stand-in server.
    /// </summary>
    public static class AdServerApp
    {
        /// <summary>
        /// The fields that identify a request in its printed line.
        /// </summary>
        private static readonly string[] IdentifyingFields = { "appKey", "hostAppId", "installationId", "textAdId", "sizedAdId", "viewMode", "isTest" };

        /// <summary>
        /// The printed line of each request so far.
        /// </summary>
        public static ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// Builds the server; args may give --urls.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            var app = builder.Build();
            var ads = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ads.json")));
            var blankPng = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "blank.png"));
            var turns = new ConcurrentDictionary<string, int>();

            app.Use(async (context, next) =>
            {
                var request = context.Request;
                var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
                var fields = IdentifyingFields
                    .Select(name => new { name, value = form != null && form.ContainsKey(name) ? form[name] : request.Query[name] })
                    .Where(field => field.value.Count > 0)
                    .Select(field => field.name + "=" + field.value);
                var line = string.Join(" ", new[] { request.Method, request.Path.ToString() }.Concat(fields));
                Requests.Enqueue(line);
                Console.WriteLine(line);
                await next();
            });

            app.MapGet("/Serve2/GetAd", (HttpRequest request) => NextAd(ads["banners"], request.Query["hostAppId"], turns));
            app.MapPost("/ServeInt/GetAd", (HttpRequest request) => NextAd(ads["interstitials"], request.Form["hostAppId"], turns));
            foreach (var path in new[] { "/Serve2/LogInstallation", "/Serve2/LogAdImpression", "/Serve2/LogAdClick", "/ServeInt/LogInstallation", "/ServeInt/LogAd", "/ServeInt/LogClick" })
            {
                app.MapMethods(path, new[] { "GET", "POST" }, () => "OK");
            }
            var imagePaths = ads["banners"].AsObject().Concat(ads["interstitials"].AsObject())
                .SelectMany(unit => unit.Value.AsArray())
                .Select(ad => (string)ad["ImageURL"])
                .Where(url => !string.IsNullOrEmpty(url))
                .Select(url => new Uri(url).AbsolutePath)
                .Distinct();
            foreach (var path in imagePaths)
            {
                app.MapGet(path, () => Results.Bytes(blankPng, "image/png"));
            }
            return app;
        }

        /// <summary>
        /// The unit's next ad in turn as JSON, or null for a unit the data file does not have.
        /// </summary>
        private static IResult NextAd(JsonNode units, string hostAppId, ConcurrentDictionary<string, int> turns)
        {
            var unitAds = hostAppId == null ? null : units[hostAppId]?.AsArray();
            if (unitAds == null || unitAds.Count == 0)
            {
                return Results.Content("null", "application/json");
            }
            var turn = turns.AddOrUpdate(units.GetPath() + hostAppId, 0, (key, last) => last + 1);
            return Results.Content(unitAds[turn % unitAds.Count].ToJsonString(), "application/json");
        }
    }
}

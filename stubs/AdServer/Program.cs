// Starts the stand-in for the ad network's servers: dotnet run --project stubs/AdServer --urls http://127.0.0.1:8080
using AdServer;

var app = AdServerApp.Build(args);
app.Start();
Console.WriteLine("Ad server stand-in listening on " + string.Join(", ", app.Urls));
app.WaitForShutdown();

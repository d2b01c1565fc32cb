// Stand-in server for the outside servers the program talks to, which can't be had here: the
// sync relay, the update check and the AI providers' billing APIs, all on one origin.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
StandIn.Server.Build(args).Run();

namespace StandIn
{
    public static class Server
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            app.UseWebSockets();
            Relay.Map(app);
            Updates.Map(app);
            Billing.Map(app);
            return app;
        }

        /// <summary>The data files beside the built server.</summary>
        public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);
    }
}

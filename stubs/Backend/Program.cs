// Stand-in for the game's web API server (auth.php, series.php, live.php, voice_token.php, releases/),
// not the real server. Usage: dotnet run --project stubs/Backend -- --port 8080 [--releases DIR]
namespace Backend
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 8080;
            string releases = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out int p)) { port = p; i++; }
                else if (args[i] == "--releases" && i + 1 < args.Length) { releases = args[++i]; }
                else
                {
                    Console.Error.WriteLine("usage: Backend [--port N] [--releases DIR]");
                    return 2;
                }
            }
            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => done.Set();
            using (BackendServer.Start(port, releases))
                done.Wait();
            return 0;
        }
    }
}

// CalendarServers DATA.json [HTTP-URL] [HTTPS-URL]: serves the data file until stopped.
using CalendarServers;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: CalendarServers DATA.json [http://127.0.0.1:5080] [https://127.0.0.1:5443]");
    return 2;
}
var app = await CalendarServer.StartAsync(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:5080", args.Length > 2 ? args[2] : "https://127.0.0.1:5443");
Console.WriteLine("Serving " + args[0] + " on " + string.Join(" ", app.Urls));
await app.WaitForShutdownAsync();
return 0;

// Stand-in for the remote log collector that the shell's --log/--logto forwarding
// (Common.Logging.HttpLogMessageForwarder) posts to, which cannot be had here. It listens on
// http://127.0.0.1:<port>/, answers the forwarder's "setup" request, and prints each message of a
// "submit" post (read with the forwarder's own LogMessageBinarySerializer).
// usage: dotnet run --project stubs/logcollector -- PORT
using System.Net;
using Common.Logging;

var port = int.Parse(args[0]);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"log collector listening on http://127.0.0.1:{port}/");

var serializer = new LogMessageBinarySerializer();
while (true)
{
    var context = listener.GetContext();
    var path = context.Request.Url.AbsolutePath.TrimEnd('/');
    if (path.EndsWith("/submit") && context.Request.HttpMethod == "POST")
    {
        var body = new MemoryStream();
        context.Request.InputStream.CopyTo(body);
        body.Position = 0;
        foreach (var m in serializer.DeserializeFromStream(body))
        {
            Console.WriteLine($"{m.EventTime:O} {m.MachineName}/{m.ProcessIdentifier} {m.Severity}: {m.Header}");
        }
        context.Response.StatusCode = 200;
    }
    else if (path.EndsWith("/setup"))
    {
        context.Response.StatusCode = 200;
    }
    else
    {
        context.Response.StatusCode = 404;
    }
    context.Response.Close();
}

// Stand-in for the licence server (not the real one, which cannot be had): it listens on this
// machine only and refuses every request, so no licence code is ever issued or renewed.
// Start: dotnet run --project stubs/Lizenzserver [-- http://127.0.0.1:5089/]
// The program reaches it through the licence server setting (see README).
using System.Net;
using System.Text;

var adresse = args.Length > 0 ? args[0] : "http://127.0.0.1:5089/";
using var listener = new HttpListener();
listener.Prefixes.Add(adresse);
listener.Start();
Console.WriteLine($"Lizenzserver-Stand-in auf {adresse}: lehnt jede Anfrage ab.");
while (true)
{
    var anfrage = await listener.GetContextAsync();
    // Jede Anfrage wird abgelehnt: der Code gilt als unbekannt.
    var antwort = Encoding.UTF8.GetBytes("{\"status\":\"unbekannt\"}");
    anfrage.Response.StatusCode = (int)HttpStatusCode.BadRequest;
    anfrage.Response.ContentType = "application/json";
    await anfrage.Response.OutputStream.WriteAsync(antwort);
    anfrage.Response.Close();
}

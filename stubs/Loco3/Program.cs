// Stand-in for the local stability service (Loco3): serves tank states and receives stowage plans.
using System.Globalization;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Loco3;

internal static class Program
{
    private static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 5055;
        var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tanks.json");

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        Log($"Loco3 stand-in listening on http://localhost:{port}/");

        while (true)
        {
            var context = listener.GetContext();
            try
            {
                Handle(context, dataFile);
            }
            catch (Exception e)
            {
                Log($"error: {e.Message}");
                try { Answer(context, 500, ""); } catch (Exception) { /* client gone */ }
            }
        }
    }

    private static void Handle(HttpListenerContext context, string dataFile)
    {
        var request = context.Request;
        var path = request.Url.AbsolutePath;

        if (request.HttpMethod == "GET" && path == "/tanks")
        {
            // The data file maps each ship to its tanks: identifier, volume, density, fixFsm.
            var ships = JObject.Parse(File.ReadAllText(dataFile));
            var imo = request.QueryString["shipImo"];
            var tanks = imo != null && ships[imo] is JArray found ? found : new JArray();
            Answer(context, 200, tanks.ToString(Formatting.None));
        }
        else if (request.HttpMethod == "POST" && path == "/stowage-plan")
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            JObject plan;
            try
            {
                plan = JObject.Parse(body);
            }
            catch (JsonException e)
            {
                Log($"bad request: {e.Message}");
                Answer(context, 400, "");
                return;
            }
            File.WriteAllText("last-stowage-plan.json", body);
            int Count(string list) => (plan[list] as JArray)?.Count ?? 0;
            var mass = (plan["cargos"] as JArray)?.Sum(c => (double?)c["mass"] ?? 0) ?? 0;
            Log(string.Format(CultureInfo.InvariantCulture,
                "stowage-plan ship={0} covers={1} cargos={2} tanks={3} totalCargoMass={4}",
                (string)plan["shipImo"], Count("covers"), Count("cargos"), Count("tanks"), mass));
            Answer(context, 200, "");
        }
        else
        {
            Answer(context, 404, "");
        }
    }

    private static void Answer(HttpListenerContext context, int status, string json)
    {
        var response = context.Response;
        response.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(json);
        if (bytes.Length > 0)
            response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
    }

    private static void Log(string line)
    {
        Console.WriteLine(line);
        Console.Out.Flush();
    }
}

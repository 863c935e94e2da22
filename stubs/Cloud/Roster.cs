// STAND-IN (see Program.cs): the organization's roster, in the shapes 005's CloudDeviceAuthTransport.Catalog.cs
// (GET /api/rc/rollingstock) and .SessionEnd.cs (GET /api/rc/consists) read. The program only reads it (rolling stock is
// added on the web), so it holds what the command line names:
//   --rolling-stock=ROAD:NUMBER:DCC:TYPE:SCALE   one piece of rolling stock (its name is "ROAD NUMBER")
//   --consist=NAME:ADDRESS:DCC,DCC,...           an advanced consist at ADDRESS of the rolling stock with those
//                                                DCC addresses, the first leading
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

internal static class Roster
{
    private static readonly List<Stock> stock = [];
    private static readonly List<Consist> consists = [];

    /// <summary>How many pieces of rolling stock the roster holds (Sessions.cs's readiness report reads it).</summary>
    internal static int Count => stock.Count;

    internal static void Map(WebApplication app, CloudAccount account, CloudOptions options)
    {
        foreach (var value in options.All("rolling-stock"))
        {
            var parts = value.Split(':');
            var dcc = parts.Length == 5 && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var given) ? given : 0;
            if (parts.Length != 5 || parts.Any(part => part.Trim().Length == 0) || dcc is < 1 or > 10239)
                Refuse("--rolling-stock=" + value, "--rolling-stock=ROAD:NUMBER:DCC:TYPE:SCALE, DCC from 1 to 10239");
            stock.Add(new Stock(Guid.NewGuid(), parts[0].Trim(), parts[1].Trim(), dcc, parts[3].Trim(), parts[4].Trim()));
        }
        foreach (var value in options.All("consist"))
        {
            var parts = value.Split(':');
            var members = parts.Length == 3 ? parts[2].Split(',').Select(dcc => stock.Find(row => row.DccAddress.ToString(CultureInfo.InvariantCulture) == dcc.Trim())).ToList() : [];
            var address = parts.Length == 3 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var given) ? given : 0;
            if (parts.Length != 3 || parts[0].Trim().Length == 0 || members.Count == 0 || members.Contains(null) || address is < 1 or > 127)
                Refuse("--consist=" + value, "--consist=NAME:ADDRESS:DCC,DCC,... ADDRESS from 1 to 127, each DCC that of a --rolling-stock");
            var consist = new Consist(Guid.NewGuid(), parts[0].Trim(), address, members!);
            consists.Add(consist);
            foreach (var member in members) member!.ConsistId = consist.Id;
        }

        app.MapGet("/api/rc/rollingstock", (HttpContext context) => account.Caller(context) is null
            ? Wire.Refuse(401, "invalid_token")
            : Results.Json(new
            {
                items = stock.Select(row => new
                {
                    id = row.Id,
                    name = row.RoadName + " " + row.RoadNumber,
                    roadName = row.RoadName,
                    roadNumber = row.RoadNumber,
                    dccAddress = row.DccAddress,
                    rollingStockType = row.Type,
                    scale = row.Scale,
                    decoderFamily = (string?)null,
                    decoderModel = (string?)null,
                    odometerMiles = 0m,
                    hasSpeedProfile = false,
                    hasPhoto = false,
                    activeConsistId = row.ConsistId,
                }).ToArray(),
            }));

        app.MapGet("/api/rc/consists", (HttpContext context) => account.Caller(context) is null
            ? Wire.Refuse(401, "invalid_token")
            : Results.Json(new
            {
                items = consists.Select(consist => new
                {
                    id = consist.Id,
                    name = consist.Name,
                    consistAddress = consist.Address,
                    consistType = "Advanced",
                    isActive = true,
                    leadLocomotiveId = consist.Members[0]!.Id,
                    members = consist.Members.Select((member, position) => new
                    {
                        rollingStockId = member!.Id,
                        dccAddress = member.DccAddress,
                        position,
                        facingForward = true,
                    }).ToArray(),
                }).ToArray(),
            }));
    }

    private static void Refuse(string argument, string form)
    {
        Console.Error.WriteLine($"bad argument '{argument}' ({form})");
        Environment.Exit(1);
    }

    private sealed class Stock(Guid id, string roadName, string roadNumber, int dccAddress, string type, string scale)
    {
        internal Guid Id { get; } = id;
        internal string RoadName { get; } = roadName;
        internal string RoadNumber { get; } = roadNumber;
        internal int DccAddress { get; } = dccAddress;
        internal string Type { get; } = type;
        internal string Scale { get; } = scale;
        internal Guid? ConsistId { get; set; }
    }

    private sealed record Consist(Guid Id, string Name, int Address, List<Stock?> Members);
}

// Stand-in for the three calendar servers that the calendar timelines read: Microsoft Graph (v1.0), the Google
// Calendar API (v3) and Exchange Web Services (FindItem). It answers from a JSON data file of calendars and events,
// computing each answer. Graph and Google want the data file's bearer token; EWS wants Basic credentials of one of
// its users and is served over HTTPS with the certificate in this folder (cert.pem, key.pem).
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace CalendarServers;

public record CalendarEvent(string Id, string Subject, string Location, string Description, string[] Categories, bool IsAllDay, string Start, string End);

public record Calendar(string Id, string Name, string Color, string ColorId, bool IsDefault, CalendarEvent[] Events);

public record User(string Username, string Password, string Calendar);

public record CalendarData(string TimeZone, string Token, User[] Users, Calendar[] Calendars);

public static class CalendarServer
{
    private const int PageSize = 2;
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

    /// <summary>Starts serving the data file: HTTP on the first address, HTTPS (for EWS) on the second.</summary>
    public static async Task<WebApplication> StartAsync(string dataFile, string httpUrl, string httpsUrl)
    {
        var data = JsonSerializer.Deserialize<CalendarData>(File.ReadAllText(dataFile), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var folder = AppContext.BaseDirectory;
        var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(folder, "cert.pem"), Path.Combine(folder, "key.pem"));
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.UseUrls(httpUrl, httpsUrl);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        var app = builder.Build();

        app.MapGet("/v1.0/me/calendars", (HttpContext context) =>
            Bearer(context, data) ?? Results.Json(new JsonObject
            {
                ["value"] = new JsonArray(data.Calendars.Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = c.Id, ["name"] = c.Name, ["hexColor"] = c.Color, ["isDefaultCalendar"] = c.IsDefault
                }).ToArray())
            }));
        app.MapGet("/v1.0/me/mailboxSettings/timeZone", (HttpContext context) =>
            Bearer(context, data) ?? Results.Json(new JsonObject { ["value"] = data.TimeZone }));
        app.MapGet("/v1.0/me/calendars/{id}/calendarView", (HttpContext context, string id, string startDateTime, string endDateTime, int? skip) =>
        {
            var calendar = data.Calendars.FirstOrDefault(c => c.Id == id);
            if (Bearer(context, data) is { } denied)
                return denied;
            if (calendar == null)
                return Results.NotFound();
            var prefer = context.Request.Headers["Prefer"].ToString();
            var timeZoneId = prefer.StartsWith("outlook.timezone=") ? prefer["outlook.timezone=".Length..].Trim('"') : "UTC";
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            var events = InRange(calendar, DateTimeOffset.Parse(startDateTime, CultureInfo.InvariantCulture), DateTimeOffset.Parse(endDateTime, CultureInfo.InvariantCulture), TimeZoneInfo.FindSystemTimeZoneById(data.TimeZone));
            var page = events.Skip(skip ?? 0).Take(PageSize).Select(e => (JsonNode)new JsonObject
            {
                ["id"] = e.Id,
                ["subject"] = e.Subject,
                ["location"] = new JsonObject { ["displayName"] = e.Location ?? "" },
                ["categories"] = new JsonArray((e.Categories ?? []).Select(c => (JsonNode)c).ToArray()),
                ["isAllDay"] = e.IsAllDay,
                ["start"] = GraphTime(e.IsAllDay, e.Start, timeZone, timeZoneId),
                ["end"] = GraphTime(e.IsAllDay, e.End, timeZone, timeZoneId),
            }).ToArray();
            var next = (skip ?? 0) + PageSize;
            var answer = new JsonObject { ["value"] = new JsonArray(page) };
            if (next < events.Length)
                answer["@odata.nextLink"] = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}?startDateTime={Uri.EscapeDataString(startDateTime)}&endDateTime={Uri.EscapeDataString(endDateTime)}&skip={next}";
            return Results.Json(answer);
        });

        app.MapGet("/calendar/v3/users/me/calendarList", (HttpContext context) =>
            Bearer(context, data) ?? Results.Json(new JsonObject
            {
                ["items"] = new JsonArray(data.Calendars.Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = c.Id, ["summary"] = c.Name, ["colorId"] = c.ColorId, ["backgroundColor"] = c.Color
                }).ToArray())
            }));
        app.MapGet("/calendar/v3/colors", (HttpContext context) =>
        {
            var colors = new JsonObject();
            foreach (var calendar in data.Calendars.Where(c => c.ColorId != null))
                colors[calendar.ColorId] = new JsonObject { ["background"] = calendar.Color, ["foreground"] = "#1d1d1d" };
            return Bearer(context, data) ?? Results.Json(new JsonObject { ["calendar"] = colors, ["event"] = new JsonObject() });
        });
        app.MapGet("/calendar/v3/calendars/{id}/events", (HttpContext context, string id, string timeMin, string timeMax, string pageToken) =>
        {
            var calendar = data.Calendars.FirstOrDefault(c => c.Id == id);
            if (Bearer(context, data) is { } denied)
                return denied;
            if (calendar == null)
                return Results.NotFound();
            var events = InRange(calendar, DateTimeOffset.Parse(timeMin, CultureInfo.InvariantCulture), DateTimeOffset.Parse(timeMax, CultureInfo.InvariantCulture), TimeZoneInfo.Local);
            var skip = pageToken == null ? 0 : int.Parse(pageToken, CultureInfo.InvariantCulture);
            var answer = new JsonObject
            {
                ["items"] = new JsonArray(events.Skip(skip).Take(PageSize).Select(e => (JsonNode)new JsonObject
                {
                    ["id"] = e.Id,
                    ["summary"] = e.Subject,
                    ["location"] = e.Location,
                    ["description"] = e.Description,
                    ["start"] = GoogleTime(e.IsAllDay, e.Start),
                    ["end"] = GoogleTime(e.IsAllDay, e.End),
                }).ToArray())
            };
            if (skip + PageSize < events.Length)
                answer["nextPageToken"] = (skip + PageSize).ToString(CultureInfo.InvariantCulture);
            return Results.Json(answer);
        });

        app.MapPost("/EWS/Exchange.asmx", async (HttpContext context) =>
        {
            var user = BasicUser(context, data);
            if (user == null)
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
                return Results.Unauthorized();
            }
            var request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
            var view = request.Descendants(M + "CalendarView").FirstOrDefault();
            var folder = request.Descendants(T + "DistinguishedFolderId").FirstOrDefault()?.Attribute("Id")?.Value;
            var calendar = data.Calendars.FirstOrDefault(c => c.Id == user.Calendar);
            XElement message;
            if (view == null || folder != "calendar" || calendar == null)
            {
                message = new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Error"),
                    new XElement(M + "MessageText", "The request is invalid: FindItem wants a CalendarView of the calendar folder."),
                    new XElement(M + "ResponseCode", "ErrorInvalidRequest"));
            }
            else
            {
                var from = DateTimeOffset.Parse(view.Attribute("StartDate").Value, CultureInfo.InvariantCulture);
                var to = DateTimeOffset.Parse(view.Attribute("EndDate").Value, CultureInfo.InvariantCulture);
                var items = InRange(calendar, from, to, TimeZoneInfo.Local).Select(e => new XElement(T + "CalendarItem",
                    new XElement(T + "ItemId", new XAttribute("Id", e.Id)),
                    new XElement(T + "Subject", e.Subject),
                    e.Categories == null ? null : new XElement(T + "Categories", e.Categories.Select(c => new XElement(T + "String", c))),
                    new XElement(T + "Start", Instant(e.IsAllDay, e.Start, TimeZoneInfo.Local).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
                    new XElement(T + "End", Instant(e.IsAllDay, e.End, TimeZoneInfo.Local).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
                    new XElement(T + "IsAllDayEvent", e.IsAllDay ? "true" : "false"),
                    e.Location == null ? null : new XElement(T + "Location", e.Location)));
                message = new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                    new XElement(M + "ResponseCode", "NoError"),
                    new XElement(M + "RootFolder", new XElement(T + "Items", items)));
            }
            var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "m", M.NamespaceName), new XAttribute(XNamespace.Xmlns + "t", T.NamespaceName),
                new XElement(Soap + "Body", new XElement(M + "FindItemResponse", new XElement(M + "ResponseMessages", message))));
            return Results.Text(envelope.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8", Encoding.UTF8);
        });

        await app.StartAsync();
        return app;
    }

    private static IResult Bearer(HttpContext context, CalendarData data) =>
        context.Request.Headers.Authorization.ToString() == "Bearer " + data.Token ? null : Results.Unauthorized();

    private static User BasicUser(HttpContext context, CalendarData data)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic "))
            return null;
        var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header["Basic ".Length..])).Split(':', 2);
        return data.Users.FirstOrDefault(u => credentials.Length == 2 && u.Username == credentials[0] && u.Password == credentials[1]);
    }

    /// <summary>An event's start or end: a time with its offset, or for an all-day event midnight of the date in the given zone.</summary>
    private static DateTimeOffset Instant(bool isAllDay, string time, TimeZoneInfo allDayZone)
    {
        if (!isAllDay)
            return DateTimeOffset.Parse(time, CultureInfo.InvariantCulture);
        var date = DateTime.ParseExact(time, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return new DateTimeOffset(date, allDayZone.GetUtcOffset(date));
    }

    private static CalendarEvent[] InRange(Calendar calendar, DateTimeOffset from, DateTimeOffset to, TimeZoneInfo allDayZone) =>
        calendar.Events.Where(e => Instant(e.IsAllDay, e.End, allDayZone) > from && Instant(e.IsAllDay, e.Start, allDayZone) < to)
            .OrderBy(e => Instant(e.IsAllDay, e.Start, allDayZone)).ToArray();

    private static JsonObject GraphTime(bool isAllDay, string time, TimeZoneInfo timeZone, string timeZoneId)
    {
        var clock = isAllDay
            ? DateTime.ParseExact(time, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            : TimeZoneInfo.ConvertTime(DateTimeOffset.Parse(time, CultureInfo.InvariantCulture), timeZone).DateTime;
        return new JsonObject { ["dateTime"] = clock.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture), ["timeZone"] = timeZoneId };
    }

    private static JsonObject GoogleTime(bool isAllDay, string time) =>
        isAllDay ? new JsonObject { ["date"] = time } : new JsonObject { ["dateTime"] = DateTimeOffset.Parse(time, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture) };
}

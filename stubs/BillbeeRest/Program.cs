// Stand-in for Billbee's REST API server: serves the two calls the plug-in's BillbeeRestClient makes,
// GET api/v1/ShopAccounts and GET api/v1/ShippingInfos/ByOrderNumber/{number}, from its own JSON data file (read anew on
// each request), behind the X-Billbee-Api-Key header and the Basic user and API password of its configuration.
// Written from the client's calls. Start: dotnet run --project stubs/BillbeeRest -- --urls http://127.0.0.1:5081
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);

var app = builder.Build();
var config = app.Configuration.GetSection("BillbeeRest");
var dataFile = Path.GetFullPath(config["DataFile"] ?? "data.json", app.Environment.ContentRootPath);

var api = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
{
    var error = CheckCredentials(context.HttpContext.Request);
    if (error != null)
        return Result(StatusCodes.Status401Unauthorized, error);

    try
    {
        return await next(context);
    }
    catch (Exception ex) when (ex is IOException or JsonException)
    {
        return Result(StatusCodes.Status500InternalServerError, $"The data file {dataFile} can't be read: {ex.Message}");
    }
});

api.MapGet("/ShopAccounts", () =>
{
    var accounts = ReadData()["ShopAccounts"]?.AsArray() ?? new JsonArray();
    return Results.Json(new
    {
        Paging = new { Page = 1, TotalPages = 1, TotalRows = accounts.Count, PageSize = accounts.Count },
        ErrorMessage = (string)null,
        Data = accounts
    });
});

api.MapGet("/ShippingInfos/ByOrderNumber/{number}", (string number) =>
{
    var order = (ReadData()["Orders"]?.AsArray() ?? new JsonArray())
        .FirstOrDefault(item => item?["OrderNumber"]?.ToString() == number);

    if (order?["ShippingIds"] is not JsonArray { Count: > 0 })
        return Result(StatusCodes.Status404NotFound, $"No shipping information for order number {number}.");

    return Results.Json(new { ErrorMessage = (string)null, Data = order });
});

app.Run();

// Null when the API key and the Basic user and API password match the configuration, else the error.
string CheckCredentials(HttpRequest request)
{
    if (!Matches(request.Headers["X-Billbee-Api-Key"].ToString(), config["ApiKey"]))
        return "Missing or invalid API key (X-Billbee-Api-Key).";

    var authorization = request.Headers.Authorization.ToString();
    string credentials = null;
    if (authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
    {
        try
        {
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization["Basic ".Length..].Trim()));
        }
        catch (FormatException)
        {
        }
    }

    var separator = credentials?.IndexOf(':') ?? -1;
    if (separator < 0
        || !Matches(credentials[..separator], config["UserName"])
        || !Matches(credentials[(separator + 1)..], config["ApiPassword"]))
        return "Invalid user name or API password (Basic authentication).";

    return null;
}

// Compares in constant time; an empty configured value matches nothing.
static bool Matches(string given, string expected)
{
    return !string.IsNullOrEmpty(expected)
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(given ?? string.Empty), Encoding.UTF8.GetBytes(expected));
}

JsonNode ReadData()
{
    return JsonNode.Parse(File.ReadAllText(dataFile), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
        ?? new JsonObject();
}

static IResult Result(int statusCode, string errorMessage)
{
    return Results.Json(new { ErrorMessage = errorMessage, Data = (object)null }, statusCode: statusCode);
}

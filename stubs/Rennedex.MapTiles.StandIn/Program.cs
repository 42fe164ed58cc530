// STAND-IN for a public map tile server (the {z}/{x}/{y}.png service RennedexMap and its offline
// storage load tiles from). No run or test may reach a public tile server, so this small server
// answers every tile with a PNG drawn from its coordinates: a colour per tile, a border and the
// "z/x/y" text. It allows any origin, because the offline storage fetches tiles with script.
//
//   dotnet run --project stubs/Rennedex.MapTiles.StandIn --urls http://127.0.0.1:5090
using Rennedex.MapTiles.StandIn;

var app = WebApplication.CreateSlimBuilder(args).Build();
app.MapGet("/{z:int}/{x:int}/{y:int}.png", (int z, int x, int y, HttpResponse response) =>
{
    response.Headers.AccessControlAllowOrigin = "*";
    return Results.File(TilePainter.Draw(z, x, y), "image/png");
});
app.Run();

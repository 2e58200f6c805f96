// Stand-in for the HorrorTag online service and release host, for local play and tests only.
// Start: dotnet run --project stubs/HorrorTag.OnlineStandIn -- --urls http://127.0.0.1:5180
HorrorTag.OnlineStandIn.StandInApp.Create(args).Run();

// Stand-in for the SydeZo API and relay servers, which can't be had here. It keeps its state in
// memory and logs every request and every telemetry payload.
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 [--MinimumVersion 1.0.0]
SydeZo.Stubs.Server.StubServer.Build(args).Run();

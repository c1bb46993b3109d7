// Stand-in for the till's server (not the real server): dotnet run --project stubs/PosServer -- --urls http://127.0.0.1:5080
PosServer.PosServerApp.Create(args).Run();

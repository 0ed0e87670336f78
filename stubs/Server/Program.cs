// Stand-in for the maker's backend host, which these machines cannot reach: a small ASP.NET Core app on 127.0.0.1 that
// serves the routes the libraries call (log upload, sign-in, backend API). Run alone with
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
// or started by the tests on a free port through StubServer.StartAsync.
using Stubs.Server;

StubServer.Build(args).Run();

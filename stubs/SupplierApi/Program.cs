// Stand-in for the supplier API, which can't be had: in-memory state seeded from seed.json, for
// local runs and the tests. Start: dotnet run --project stubs/SupplierApi -- --urls http://127.0.0.1:5080
SupplierApi.StubServer.Create(args).Run();

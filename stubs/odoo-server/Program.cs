// Stand-in for the Odoo server with the MelbeNor module: it keeps its state in memory and does the
// work of every route the desktop client calls. Start: dotnet run --project stubs/odoo-server -- --urls http://127.0.0.1:8069
await OdooStandIn.StandInServer.Create(args).RunAsync();

// Stands in for the shop's REST service (not in the repository). Listens on http://127.0.0.1:5085 unless
// --urls says otherwise; --data names another data file.
ShopService.Server.Build(args).Run();

// Stand-in for the launcher's own web service and for the game server; see Stand.cs.
await Nordenix.Stubs.Stand.Build(args).RunAsync();

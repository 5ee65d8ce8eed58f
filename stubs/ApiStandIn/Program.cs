// Starts the stand-in for the maker's services (see ApiStandIn.cs) at the URL given, by default http://localhost:5080/
string _prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
new Stubs.ApiStandIn(_prefix).Start();
Console.WriteLine("Stand-in for the maker's services listening at " + _prefix + " (Ctrl+C stops it)");
Thread.Sleep(Timeout.Infinite);

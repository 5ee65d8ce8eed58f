// The caller's part: run while the stand-in (stubs/ApiStandIn) listens; ServicesLinks.json beside this program points
// each service at it. A new wrapper is made for each call, as the library's callers do.
using Infrastructure.Common.Enums;
using Newtonsoft.Json.Linq;
using System;
using Wrapper;

Console.WriteLine("POST items/1 -> " + new CommunicationWrapper(APIs.SHD).Post<JObject>("items/1", new { Name = "Table 4", Covers = 2 }));
Console.WriteLine("POST items/2 -> " + new CommunicationWrapper(APIs.SHD).Post<JObject>("items/2", new { Name = "Table 7", Covers = 5 }));
Console.WriteLine("GET items/1 -> " + new CommunicationWrapper(APIs.SHD).Get<JObject>("items/1"));
Console.WriteLine("GET items/2 -> " + new CommunicationWrapper(APIs.SHD).Get<JObject>("items/2"));
Console.WriteLine("PUT items/1 -> " + new CommunicationWrapper(APIs.SHD).Put<JObject>("items/1", new { Name = "Table 4", Covers = 3 }));
// A 204 answer with no body gives default, null for JObject, hence the ?. and the ??.
Console.WriteLine("DELETE items/1 -> " + (new CommunicationWrapper(APIs.SHD).Delete<JObject>("items/1")?.ToString() ?? "(no content)"));
try
{
    // items/1 was deleted just above, so this GET answers 404 and the wrapper throws; its message
    // is printed.
    new CommunicationWrapper(APIs.SHD).Get<JObject>("items/1");
}
catch (Exception _ex)
{
    Console.WriteLine("GET items/1 -> error " + _ex.Message);
}
Console.WriteLine("GET items/2 as venue 12 -> " + new CommunicationWrapper(APIs.LORDALIA, 12, true).Get<JObject>("items/2"));

// Does the host's part (it is not the real front end): sets PluginContext to the in-memory host,
// loads payment types and orders from JSON, creates the plug-in as the host does and raises the
// host's notifications from commands read on standard input, one a line.
// Usage: FrontHost ORDERS.json [DATA_FOLDER]
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.V5.InMemory;
using Resto.Front.Api.YandexPaymentPlugin;

var host = new InMemoryHost(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data"));
JsonConvert.PopulateObject(File.ReadAllText(args[0]), host);
host.Install();
Console.Error.WriteLine($"Data folder: {host.GetDataStorageDirectoryPath()}");

var plugin = new YandexPaymentPlugin();
Console.WriteLine("Commands: bill N, payscreen N, cash N, cancelbill N, delete N, session, show N, quit");
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    if (words[0] == "session")
    {
        host.OpenCafeSession();
        continue;
    }
    var order = words.Length > 1 && int.TryParse(words[1], out var number) ? host.FindOrder(number) : null;
    if (order == null)
    {
        Console.WriteLine($"No such order or command: {line}");
        continue;
    }
    switch (words[0])
    {
        case "bill":
            Console.WriteLine(host.PrintBillCheque(order)?.AfterHeader.ToString() ?? "No QR block on this bill");
            break;
        case "payscreen":
            host.NavigateToPaymentScreen(order);
            break;
        case "cash":
            host.CloseOrder(order);
            break;
        case "cancelbill":
            host.CancelBill(order);
            break;
        case "delete":
            host.DeleteOrder(order);
            break;
        case "show":
            Console.WriteLine($"Order {order.Number}: {order.Status}, sum {order.ResultSum}, payments: " +
                string.Join(", ", order.Payments.ToList().Select(p => $"{p.Type.Name} {p.Sum}")));
            break;
        default:
            Console.WriteLine($"Unknown command: {words[0]}");
            break;
    }
}
plugin.Dispose();

// Stand-in for a Massa-K scale (a device): dotnet run --project stubs/ScaleStandIn -- 5081 1.235
// Каждое число, введённое в stdin, — новый вес в кг.
using System.Globalization;
using ScaleStandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 5081;
var kg = args.Length > 1 ? decimal.Parse(args[1].Replace(',', '.'), CultureInfo.InvariantCulture) : 0m;
using var scale = new ScaleServer(port, kg);
Console.WriteLine($"Весы (заглушка) на 127.0.0.1:{scale.Port}, вес {scale.Kg} кг. Введите новый вес:");
while (Console.ReadLine() is { } line)
    if (decimal.TryParse(line.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var v))
        Console.WriteLine($"Вес {scale.Kg = v} кг");
// stdin закрыт — весы просто продолжают отвечать
await Task.Delay(Timeout.Infinite);

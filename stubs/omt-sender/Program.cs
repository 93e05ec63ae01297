// Stand-in for OMT sources on the network: omt-sender PORT "NAME=IMAGE.ppm" ...
using OmtSender;

var sources = args.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
using var sender = new Sender(int.Parse(args[0]), sources);
sender.Start();
Console.WriteLine($"Sending {string.Join(", ", sources.Keys)} on omt://127.0.0.1:{sender.Port}; Ctrl+C stops");
Thread.Sleep(Timeout.Infinite);

// Stand-in for the game server Telrarix.Laser.Server: starts the bot as the server does, with Start.Run(ServerLink),
// and stops it on Ctrl+C or SIGTERM.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Telrarix.Laser.Bot;
using Telrarix.Laser.Bot.Bot;
using Telrarix.Laser.Server;

Start.Run(GameServer.LoadLink(AppContext.BaseDirectory));

using ManualResetEventSlim stop = new ManualResetEventSlim();
using PosixSignalRegistration sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stop.Set(); });
using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); });
stop.Wait();

TelegramBot.Stop();
Console.WriteLine("Telrarix.Laser.Server (stand-in) остановлен.");

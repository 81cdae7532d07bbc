// Stand-in for the Telegram Bot API: serves the bot on http://127.0.0.1:PORT/ (PORT = first argument, 8081 by default).
// Each line of standard input is one user's act: "USER_ID TEXT" sends a message, "USER_ID press DATA" presses a button.
using System;
using System.Threading;
using TelegramBotApi;

int port = args.Length > 0 ? int.Parse(args[0]) : 8081;
using BotApiServer server = new BotApiServer(port, Console.Out);
server.Start();
Console.WriteLine($"Telegram Bot API (stand-in) on http://127.0.0.1:{port}/");

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] parts = line.Trim().Split(' ', 3);
    if (parts.Length < 2 || !long.TryParse(parts[0], out long userId))
    {
        Console.WriteLine("   USER_ID TEXT  или  USER_ID press DATA");
        continue;
    }

    Console.WriteLine("-> " + line.Trim());
    if (parts[1] == "press" && parts.Length == 3)
    {
        if (!server.Press(userId, parts[2]))
            continue;
    }
    else
        server.SendText(userId, line.Trim().Split(' ', 2)[1]);

    if (!server.WaitUntilHandled(TimeSpan.FromSeconds(30)))
        Console.WriteLine("   бот не ответил за 30 секунд");
}

Thread.Sleep(Timeout.Infinite);

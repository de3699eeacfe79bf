// Stand-in for the Telegram Bot API server, used for running and testing ALDENO on this machine.
// Usage: dotnet run -- --urls http://127.0.0.1:8081   (default URL when none is given)
TelegramBotApi.BotApiStub.Build(args).Run();

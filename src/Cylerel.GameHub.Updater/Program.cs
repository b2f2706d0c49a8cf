using Cylerel.GameHub.Updater;

if (args.Length != 1)
{
    Console.Error.WriteLine("用法：Cylerel.GameHub.Updater <plan.json>");
    return 1;
}
try
{
    var receipt = new UpdateInstaller().Run(args[0]);
    Console.WriteLine($"{receipt.Status}: {receipt.Message}");
    return receipt.Status == UpdateInstaller.Succeeded ? 0 : 1;
}
catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
{
    Console.Error.WriteLine($"更新失败：{exception.Message}");
    return 1;
}

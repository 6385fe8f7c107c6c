/*
 * Builds one logger when Log is first used and writes each entry both to the console, on single
 * timestamped lines, and to text files under a logs folder in the app data directory. Info,
 * Warning and Error pass a message through at the matching level.
 */
using Karambolo.Extensions.Logging.File;
using Microsoft.Extensions.Logging;

namespace SoundManager;
public static class Log
{
    public static Microsoft.Extensions.Logging.ILogger Logger { get; private set; }
    static Log()
    {
        string categoryName = "SoundManagerClient";
        Logger = LoggerFactory.Create(builder =>
        {
            _ = builder.AddConsole().AddSimpleConsole(opition =>
              {
                  opition.TimestampFormat = "yyyy-MM-dd HH:mm:ss ";
                  opition.SingleLine = true;
              });
            _ = builder.AddFile(opition =>
              {
                  opition.TextBuilder = new SoundManager.Systems.SingleLineLogEntryTextBuilder();
                  opition.RootPath = FileSystem.AppDataDirectory;
                  opition.BasePath = "logs";
                  opition.DateFormat = "yyyy-MM-dd HH:mm:ss ";
                  // The file logger fills in the date and a counter in this pattern, so entries
                  // are grouped into files by day.
                  opition.Files = [
                                new LogFileOptions { Path = "log-<date:yyyyMMdd>-<counter>.txt" }
                             ];
              });
        }).CreateLogger(categoryName);
        Logger.LogInformation("初始化日志器:" + categoryName);
    }
    public static void Info(string info)
    {
        Logger.LogInformation(info);
    }
    public static void Warning(string info)
    {
        Logger.LogWarning(info);
    }
    public static void Error(string info)
    {
        Logger.LogError(info);
    }
}

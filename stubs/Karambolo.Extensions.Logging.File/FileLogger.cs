// Stand-in for Karambolo.Extensions.Logging.File (not served): AddFile appends each formatted entry
// to the file its options name (RootPath/BasePath/Path, with the <date:format> and <counter>
// placeholders filled in), through the options' TextBuilder.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Karambolo.Extensions.Logging.File;

public class LogFileOptions
{
    public string Path { get; set; } = "default.log";
}

public class FileLoggerOptions
{
    public FileLogEntryTextBuilder TextBuilder { get; set; } = new();
    public string RootPath { get; set; } = AppContext.BaseDirectory;
    public string BasePath { get; set; } = string.Empty;
    public string DateFormat { get; set; } = "yyyy-MM-dd HH:mm:ss.fff zzz";
    public LogFileOptions[] Files { get; set; } = [new LogFileOptions()];
}

/// <summary>Formats one log entry; the default writes the message on the line after its header.</summary>
public class FileLogEntryTextBuilder
{
    public virtual void BuildEntryText(StringBuilder sb, string categoryName, LogLevel logLevel, EventId eventId,
        string message, Exception? exception, DateTimeOffset timestamp, string dateFormat)
    {
        sb.Append(timestamp.ToString(dateFormat)).Append(logLevel).Append(": ").Append(categoryName)
          .Append('[').Append(eventId.Id).Append(']').AppendLine();
        sb.Append("      ").AppendLine(message);
        if (exception != null)
        {
            sb.AppendLine(exception.ToString());
        }
    }
}

public static partial class FileLoggerExtensions
{
    public static ILoggingBuilder AddFile(this ILoggingBuilder builder, Action<FileLoggerOptions> configure)
    {
        var options = new FileLoggerOptions();
        configure(options);
        builder.Services.AddSingleton<ILoggerProvider>(new FileLoggerProvider(options));
        return builder;
    }
}

internal sealed partial class FileLoggerProvider(FileLoggerOptions options) : ILoggerProvider
{
    private readonly object _gate = new();

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose() { }

    [GeneratedRegex("<date:([^>]+)>")]
    private static partial Regex DatePlaceholder();

    private string PathFor(LogFileOptions file, DateTimeOffset now)
    {
        var name = DatePlaceholder().Replace(file.Path, m => now.ToString(m.Groups[1].Value));
        // The counter is always 0 in this stub, so a file never rolls over by size, whereas the
        // library raises the counter once a file reaches its size limit.
        name = name.Replace("<counter>", "0");
        return System.IO.Path.Combine(options.RootPath, options.BasePath, name);
    }

    private void Write(string categoryName, LogLevel logLevel, EventId eventId, string message, Exception? exception)
    {
        var now = DateTimeOffset.Now;
        var sb = new StringBuilder();
        options.TextBuilder.BuildEntryText(sb, categoryName, logLevel, eventId, message, exception, now, options.DateFormat);
        lock (_gate)
        {
            foreach (var file in options.Files)
            {
                var path = PathFor(file, now);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                // In this stub each entry is written to disk at once, under the lock, on the
                // caller's thread, whereas the library queues entries and writes them in the
                // background.
                System.IO.File.AppendAllText(path, sb.ToString());
            }
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string categoryName) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                provider.Write(categoryName, logLevel, eventId, formatter(state, exception), exception);
            }
        }
    }
}

using System.Text;
using Karambolo.Extensions.Logging.File;
using Microsoft.Extensions.Logging;

namespace SoundManager.Systems
{
    /// <summary>
    /// Writes each log entry as one line: timestamp, level, category and the message, with any line
    /// breaks in the message or exception folded into spaces.
    /// </summary>
    public class SingleLineLogEntryTextBuilder : FileLogEntryTextBuilder
    {
        public override void BuildEntryText(StringBuilder sb, string categoryName, LogLevel logLevel, EventId eventId,
            string message, Exception? exception, DateTimeOffset timestamp, string dateFormat)
        {
            sb.Append(timestamp.ToString(dateFormat)).Append('[').Append(logLevel).Append("] ")
              .Append(categoryName).Append(": ").Append(Fold(message));
            if (exception != null)
            {
                sb.Append(" | ").Append(Fold(exception.ToString()));
            }
            sb.AppendLine();
        }

        private static string Fold(string text) => text.ReplaceLineEndings(" ");
    }
}

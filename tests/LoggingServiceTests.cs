/*
 * Creates three backdated log files, then checks what LoggingService does after it is created and
 * has logged info, warning and error entries. Of those files, only the RALSALIA log older than
 * thirty days is deleted. Each entry is written on its own line with a timestamp and a level tag.
 */
using RALSALIA.Services;

namespace RALSALIA.Tests
{
    public class LoggingServiceTests
    {
        [Fact]
        public void Log_writes_each_level_and_removes_logs_older_than_thirty_days()
        {
            using var folder = new TempFolder();
            // Writes a file and sets its last write time the given number of days back.
            string Old(string name, int days)
            {
                var path = folder.PathOf(name);
                File.WriteAllText(path, "x");
                File.SetLastWriteTime(path, DateTime.Now.AddDays(-days));
                return path;
            }
            var expired = Old("RALSALIA_20200101_000000.log", 31);
            var recent = Old("RALSALIA_20200201_000000.log", 29);
            // A file not named like the service's logs survives even at ninety days.
            var other = Old("otro.log", 90);

            var log = new LoggingService(folder.Root);
            log.LogInfo("inicio");
            log.LogWarning("cuidado");
            log.LogError(new InvalidOperationException("falla"));

            Assert.False(File.Exists(expired));
            Assert.True(File.Exists(recent));
            Assert.True(File.Exists(other));
            var lines = File.ReadAllLines(log.GetLogFilePath());
            // The first line shows the full format: a bracketed timestamp, then the bracketed
            // level, then the message.
            Assert.Matches(@"^\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\] \[INFO\] inicio$", lines[0]);
            Assert.EndsWith("[WARNING] cuidado", lines[1]);
            Assert.EndsWith("[ERROR] falla", lines[2]);
        }
    }
}

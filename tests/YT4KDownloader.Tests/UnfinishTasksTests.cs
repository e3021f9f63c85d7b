/*
 * Checks that UnfinishTasks writes a list of OneTask records to a file and reads them back
 * unchanged, and that a missing or empty file reads back as an empty list.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace YT4KDownloader.Tests
{
    public class UnfinishTasksTests
    {
        [Fact]
        public void saveUnfinishTasks_thenReadUnfinishTasks_givesBackEachTask()
        {
            // The tasks mix Chinese text, a null formatSpecical and different subtitleOp values,
            // so the round trip must keep non-ASCII text, nulls and numbers; fields are compared
            // by index, so order must be kept too.
            List<OneTask> tasks = new List<OneTask>
            {
                new OneTask { videoUrl = "https://www.youtube.com/watch?v=aaaaaaaaaaa", formatsStr = "137+140", videoTitle = "标题-aaaaaaaaaaa.mp4", formatDigest = "1920x1080,mp4(100MiB);", idName = "yt1", subtitleOp = 2, formatSpecical = "mp4" },
                new OneTask { videoUrl = "https://www.youtube.com/watch?v=bbbbbbbbbbb", formatsStr = "251", videoTitle = "b-bbbbbbbbbbb.webm", formatDigest = "(仅音频),webm(3MiB);", idName = "yt2", subtitleOp = 0, formatSpecical = null }
            };
            UnfinishTasks.saveUnfinishTasks(tasks);

            List<OneTask> read = UnfinishTasks.readUnfinishTasks();
            Assert.Equal(2, read.Count);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(tasks[i].videoUrl, read[i].videoUrl);
                Assert.Equal(tasks[i].formatsStr, read[i].formatsStr);
                Assert.Equal(tasks[i].videoTitle, read[i].videoTitle);
                Assert.Equal(tasks[i].formatDigest, read[i].formatDigest);
                Assert.Equal(tasks[i].idName, read[i].idName);
                Assert.Equal(tasks[i].subtitleOp, read[i].subtitleOp);
                Assert.Equal(tasks[i].formatSpecical, read[i].formatSpecical);
            }
        }

        [Fact]
        public void readUnfinishTasks_withNoFileOrAnEmptyFile_givesAnEmptyList()
        {
            // File.Delete does nothing when the file is absent, so this step works whether or not
            // an earlier test left the file behind.
            File.Delete(".\\unfinishTasks.dat");
            Assert.Empty(UnfinishTasks.readUnfinishTasks());

            File.WriteAllText(".\\unfinishTasks.dat", "");
            Assert.Empty(UnfinishTasks.readUnfinishTasks());
        }
    }
}

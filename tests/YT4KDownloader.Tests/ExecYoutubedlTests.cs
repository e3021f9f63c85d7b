/*
 * Runs execYoutubedl against a shell script named youtube-dl.exe that echoes its working directory
 * and arguments, plus one line to standard error. Each test gets a fresh temporary store
 * directory, starts the process through start, which gathers both output streams into lists, and
 * checks those lines, isDone or kill.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace YT4KDownloader.Tests
{
    public class ExecYoutubedlTests : IDisposable
    {
        private readonly String storePath;
        private readonly List<String> outLines = new List<String>();
        private readonly List<String> errorLines = new List<String>();

        public ExecYoutubedlTests()
        {
            // 代替youtube-dl.exe的脚本：输出工作目录和每个参数，"sleep N" 时再等待N秒
            File.WriteAllText("./youtube-dl.exe",
                "#!/bin/sh\n" +
                "echo \"cwd=$(pwd)\"\n" +
                "for a in \"$@\"; do echo \"arg=$a\"; done\n" +
                "echo \"error line\" >&2\n" +
                "if [ \"$1\" = sleep ]; then exec sleep \"$2\"; fi\n");
            // chmod must finish before the script can be started as a program.
            Process.Start("chmod", "+x ./youtube-dl.exe").WaitForExit();
            storePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(storePath);
        }

        public void Dispose()
        {
            Directory.Delete(storePath, true);
        }

        /// <summary>
        /// Null Data marks the end of a stream, and the locks guard lists that are filled from
        /// other threads.
        /// </summary>
        private execYoutubedl start(params String[] args)
        {
            execYoutubedl exec = new execYoutubedl(new List<String>(args));
            exec.exec(
                (s, e) => { if (e.Data != null) lock (outLines) outLines.Add(e.Data); },
                (s, e) => { if (e.Data != null) lock (errorLines) errorLines.Add(e.Data); },
                storePath);
            return exec;
        }

        [Fact]
        public void exec_runsYoutubedlWithItsArgsInStorePath_andHandsOnBothOutputs()
        {
            execYoutubedl exec = start("-F", "a b");
            exec.process.WaitForExit();

            // The argument with a space must arrive whole, with storePath as the working
            // directory.
            Assert.Equal(new[] { "cwd=" + storePath, "arg=-F", "arg=a b" }, outLines);
            Assert.Equal(new[] { "error line" }, errorLines);
        }

        [Fact]
        public void isDone_isFalseWhileRunningOrPaused_andTrueAfterTheProcessEnds()
        {
            execYoutubedl exec = start("sleep", "1");
            Assert.False(exec.isDone());
            exec.process.WaitForExit();

            // Though the process has ended, isDone must stay false while paused and turn true only
            // on the third call after unpausing.
            exec.isPause = true;
            Assert.False(exec.isDone());
            Assert.False(exec.isDone());
            Assert.False(exec.isDone());

            exec.isPause = false;
            Assert.False(exec.isDone());
            Assert.False(exec.isDone());
            Assert.True(exec.isDone());
        }

        [Fact]
        public void kill_endsARunningProcess_andLeavesAnEndedOneAlone()
        {
            execYoutubedl exec = start("sleep", "30");
            exec.kill();

            // kill must end the sleep within five seconds, and the second call on an ended process
            // must not throw.
            Assert.True(exec.process.WaitForExit(5000));
            exec.kill();
        }
    }
}

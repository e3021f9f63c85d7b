/*
 * Checks that UserConfig.saveData and ReadUserConfig round-trip all five fields through a file,
 * and that a missing file yields a config with every field null.
 */
using System.IO;
using Xunit;

namespace YT4KDownloader.Tests
{
    public class UserConfigTests
    {
        [Fact]
        public void saveData_thenReadUserConfig_givesBackTheFiveFields()
        {
            // The store path holds Chinese characters and backslashes, which must survive the
            // write and read unchanged.
            UserConfig userConfig = new UserConfig
            {
                storePath = "D:\\视频",
                proxy = "http://localhost",
                proxyPort = "1080",
                proxyUser = "user",
                proxyPwd = "pwd"
            };
            userConfig.saveData();

            UserConfig read = UserConfig.ReadUserConfig();
            Assert.Equal("D:\\视频", read.storePath);
            Assert.Equal("http://localhost", read.proxy);
            Assert.Equal("1080", read.proxyPort);
            Assert.Equal("user", read.proxyUser);
            Assert.Equal("pwd", read.proxyPwd);
        }

        [Fact]
        public void ReadUserConfig_withNoFile_givesAnEmptyConfig()
        {
            // Reading must not throw when there is no file; it returns an empty config instead.
            File.Delete(".\\userConfig.dat");

            UserConfig read = UserConfig.ReadUserConfig();
            Assert.Null(read.storePath);
            Assert.Null(read.proxy);
            Assert.Null(read.proxyPort);
            Assert.Null(read.proxyUser);
            Assert.Null(read.proxyPwd);
        }
    }
}

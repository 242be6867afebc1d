using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace SupportApp.Tests
{
    /// <summary>
    /// InternetTest and the update check against the stand-in server. No test applies an update: it
    /// would replace the test host. In the test host the program's version is its assembly's.
    /// </summary>
    public class InternetAndUpdateTests
    {
        [Fact]
        public async Task PingReachesThePingHost()
        {
            Assert.True((await new InternetTest().TestConnectionAsync()).IsSuccess);
        }

        [Fact]
        public async Task SpeedIsMeasuredOnTheDownload()
        {
            Assert.NotNull(Stand.Server);
            var (speedMbps, error) = await new InternetTest().TestDownloadSpeedAsync();
            Assert.Null(error);
            Assert.True(speedMbps > 0);
        }

        [Fact]
        public void SpeedOfAMissingFileIsAnError()
        {
            Assert.NotNull(Stand.Server);
            // The settings are read once a process, so the test runs in a domain of its own whose
            // config file names a path that the server doesn't hold.
            string config = Path.GetTempFileName();
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Replace("/10MB", "/missing"));
            AppDomain domain = AppDomain.CreateDomain("missing", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                domain.DoCallBack(MeasureSpeed);
                Assert.Equal("HTTP Error: NotFound", domain.GetData("error"));
                Assert.Equal(0.0, domain.GetData("speed"));
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        private static void MeasureSpeed()
        {
            var (speedMbps, error) = new InternetTest().TestDownloadSpeedAsync().Result;
            AppDomain.CurrentDomain.SetData("speed", speedMbps);
            AppDomain.CurrentDomain.SetData("error", error);
        }

        [Theory]
        [InlineData(null, "У вас установлена самая актуальная версия.")]
        [InlineData("1.0.x", "Ошибка сравнения: версия в API имеет неверный формат")]
        [InlineData("99.0", "Доступна новая версия 99.0.0.0, но в API не указана прямая ссылка")]
        public async Task UpdateCheckComparesTheServersVersion(string version, string message)
        {
            Stand.Server.Data["version"] = version ?? typeof(UpdateManager).Assembly.GetName().Version.ToString();
            Stand.Server.Data["description"] = "";
            Assert.StartsWith(message, await UpdateManager.CheckAndApplyUpdateAsync());
        }
    }
}

/*
 * Saves a token, an email, a credit count and both prompts, then reloads them with PreloadConfig,
 * as a restarted add-in would, and checks that each value comes back. ClearAuth followed by
 * another reload must end the session and reset the cached credits to 0, while the email is kept.
 */
using DrariFen.Config;
using Xunit;

namespace DrariFen.Tests
{
    public class ConfigManagerTests
    {
        [Fact]
        public void SettingsSurviveARestart_AndClearAuthLogsOutButKeepsTheEmail()
        {
            ConfigManager.SaveJwtToken("token-1");
            ConfigManager.SaveUserEmail("ada@example.com");
            ConfigManager.SaveCachedCredits(7);
            ConfigManager.SavePrompt("brick, dusk");
            ConfigManager.SaveReworkPrompt("more trees");

            ConfigManager.PreloadConfig();

            Assert.True(ConfigManager.IsLoggedIn());
            Assert.Equal("token-1", ConfigManager.GetJwtToken());
            Assert.Equal("ada@example.com", ConfigManager.GetUserEmail());
            Assert.Equal(7, ConfigManager.GetCachedCredits());
            Assert.Equal("brick, dusk", ConfigManager.GetPrompt());
            Assert.Equal("more trees", ConfigManager.GetReworkPrompt());

            ConfigManager.ClearAuth();
            ConfigManager.PreloadConfig();

            Assert.False(ConfigManager.IsLoggedIn());
            Assert.Equal(0, ConfigManager.GetCachedCredits());
            Assert.Equal("ada@example.com", ConfigManager.GetUserEmail());
        }
    }
}

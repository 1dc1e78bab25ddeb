using Xunit;

namespace ReLauncher.Tests
{
    public class RelaunchRuleTests
    {
        // GetCommandLine ends each command line with a space.
        [Theory]
        [InlineData("\"C:\\ProgramData\\Layers\\Notepad 2024-03-05UTC-0042\\Volumes\\C\\Program Files\\Notepad\\setup.exe\" /S ", true)]
        [InlineData("D:\\Layers\\App2019-11-30UTC_x-7\\Volumes\\D\\Temp\\setup.exe ", true)]
        [InlineData("\"C:\\Program Files\\Notepad\\setup.exe\" /S ", false)]
        [InlineData("C:\\Layers\\App 2024-03-05UTC-0042\\Files\\setup.exe ", false)]
        [InlineData("C:\\Layers\\App 2024-3-5UTC-0042\\Volumes\\C\\setup.exe ", false)]
        public void CapRegex_matches_only_layer_volume_paths(string commandLine, bool matches)
        {
            Assert.Equal(matches, Monitor.CapRegex.IsMatch(commandLine));
        }

        [Fact]
        public void Quoted_exe_is_retargeted_to_the_system_root_and_quoted_arguments_stay_whole()
        {
            var commandLine = "\"C:\\ProgramData\\Layers\\Notepad 2024-03-05UTC-0042\\Volumes\\C\\Program Files\\Notepad\\setup.exe\"  /D=\"C:\\Program Files\\My App\" /S ";

            var startInfo = Monitor.Retarget(commandLine, Monitor.CapRegex.Match(commandLine));

            Assert.Equal("/Program Files\\Notepad\\setup.exe", startInfo.FileName);
            Assert.Equal("/D=\"C:\\Program Files\\My App\" /S", startInfo.Arguments);
        }

        [Fact]
        public void Unquoted_exe_without_arguments_is_retargeted()
        {
            var commandLine = "D:\\Layers\\App2019-11-30UTC_x-7\\Volumes\\D\\Temp\\setup.exe ";

            var startInfo = Monitor.Retarget(commandLine, Monitor.CapRegex.Match(commandLine));

            Assert.Equal("/Temp\\setup.exe", startInfo.FileName);
            Assert.Equal("", startInfo.Arguments);
        }
    }
}

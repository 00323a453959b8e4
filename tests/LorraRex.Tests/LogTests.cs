using LorraRex.Util;
using Xunit;

namespace LorraRex.Tests
{
    public class LogTests
    {
        [Fact]
        public void The_log_is_written_where_SendLogUtil_collects_it()
        {
            // SendLogUtil zips and sends the *.dmp files at the top of the user's application data folder
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            long Size() => Directory.GetFiles(folder, "*.dmp", SearchOption.TopDirectoryOnly).Sum(f => new FileInfo(f).Length);
            long before = Size();

            LogUtil.GetInstance().Debug(typeof(LogTests), new string('x', 200));

            Assert.True(Size() > before);
        }
    }
}

using System;
using System.Threading;
using FileAnalysis.Properties;
using Xunit;

namespace FileAnalysis.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SentCommandIsFirstInTheHistoryAfterReload()
        {
            // From the defaults, as on a first start, where Mono drops a collection changed in
            // place unless SaveAll sets it again.
            Settings.Default.Reset();
            FormMain form = Harness.Window();
            string command = ".SLEEP 1 ; " + Guid.NewGuid().ToString("N");
            form.UI_Access(9, "m_cbCommand.Text", command);
            form.UI_Access(11, "Send");
            ((Thread)form.UI_Access(8, "m_runThread")).Join();

            Settings.Default.Reload();
            Assert.Equal(command, Settings.Default.List_Apdu[0]);
        }
    }
}

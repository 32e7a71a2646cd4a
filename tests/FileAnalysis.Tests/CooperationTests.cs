/*
 * Copies the built Co_Sample plug-in into the start folder, then checks through the window's
 * helper that the plug-in is loaded, that it passes a 9000 response and that it refuses a 6C10
 * one.
 */
using System;
using System.IO;
using System.Reflection;
using Cooperation;
using Xunit;

namespace FileAnalysis.Tests
{
    public class CooperationTests
    {
        [Fact]
        public void PluginInTheStartFolderSeesEachResponseAndRefusesABadStatus()
        {
            string built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/Co_Sample/bin/Debug/net48/Co_Sample.dll");
            string plugin = Path.Combine(Directory.GetCurrentDirectory(), "Co_Sample.dll");
            File.Copy(built, plugin, true);
            try
            {
                FormMain form = Harness.StartWithAgent();
                Assert.Equal("Co_Sample", CooperationManager.getCoopration().GetType().Name);
                Assert.Contains("Co_Sample: 80CA00CF10 answered 9000, passed", Harness.Command(form, "80CA00CF10"));

                form.UI_Access(9, "m_apduHelper.FIXED_PROTOCOL", false);
                string recv = null;
                int recvLen = 0;
                Assert.Equal(11, Harness.Helper(form).RunSingleComm("80CA00CF00", ref recv, ref recvLen));
                Assert.Contains("answered 6C10, refused", Harness.Helper(form).GetMessage(true));
            }
            finally
            {
                File.Delete(plugin);
                // Clears CooperationManager's static s_Cooperation so that later windows in this
                // process do not keep using the deleted plug-in.
                typeof(CooperationManager).GetField("s_Cooperation", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
        }
    }
}

/*
 * Covers the scripting side of the window without a card: typed directives, whole script runs with
 * their logs and reports, the repeat count, and the advanced-script interpreter on its own. Window
 * tests hand RunScriptsThread an array holding the lines and the script path. They then read the
 * outcome through Thread_Status, the output box and the ApduLog. Interpreter tests feed single
 * lines to ProcessAdvancedScript through Run and check the next line number it sets.
 */
using System.IO;
using FileAnalysis.Code;
using Xunit;

namespace FileAnalysis.Tests
{
    public class ScriptTests
    {
        // A script file in the working folder, and its path as the window hands it on.
        private static string ScriptFile(string name, string[] lines)
        {
            File.WriteAllLines(name, lines);
            return Path.GetFullPath(name).Replace('/', '\\');
        }

        [Fact]
        public void TypedDirectiveRunsWithoutACard()
        {
            FormMain form = Harness.Window();
            Assert.Contains("already sleep100ms", Harness.Command(form, ".SLEEP 100"));
            Assert.Contains(".SWITCHIGNOREAPPLET", Harness.Command(form, ".HELP"));
            Assert.Equal("Command execution success", Harness.Status(form));
        }

        [Fact]
        public void ScriptRunWritesItsLogAndAPassedReport()
        {
            FormMain form = Harness.Window();
            // SETVALUE makes N equal 1, so the IF holds and the following .SLEEP 10 runs.
            string[] lines = { ".=SETVALUE(N,1)", ".=IF(.=EQUAL(.=GETVALUE(N),1))", ".SLEEP 10", ".STARTWATCH", ".STOPWATCH" };
            string path = ScriptFile("script_ok.txt", lines);
            form.RunScriptsThread(new object[] { lines, path });

            Assert.Equal(0, form.Thread_Status);
            Assert.Contains("already sleep10ms", Harness.Output(form));
            ApduLog log = (ApduLog)form.UI_Access(8, "m_apduLog");
            string report = log.GetReportFileText(null);
            Assert.Contains("script_ok.txt: passed", report);
            Assert.Contains("(" + path + ")", report);
            // Backslashes are turned into slashes so the prefix check works however the directory
            // is written.
            string logDir = log.GetLogDirectory().Replace('\\', '/');
            Assert.StartsWith("./log_files/script_ok_", logDir);
            // Assert.Single requires exactly one matching log file in that directory.
            string[] logs = Directory.GetFiles(logDir, "script_ok_*.log");
            Assert.Contains("already sleep10ms", File.ReadAllText(Assert.Single(logs)));
        }

        [Fact]
        public void FailingLineIsListedAndTheRunReportedAsFailed()
        {
            FormMain form = Harness.Window();
            form.UI_Access(9, "m_apduHelper.IGNORE_ERROR", true);
            string[] lines = { ".SLEEP 1", "80CA00CF02" };
            form.RunScriptsThread(new object[] { lines, ScriptFile("script_bad.txt", lines) });

            Assert.Equal(4, form.Thread_Status);
            Assert.Contains("error line: 2", (string)form.UI_Access(8, "m_tbErrors.Text"));
            ApduLog log = (ApduLog)form.UI_Access(8, "m_apduLog");
            Assert.Contains("script_bad.txt: failed", log.GetReportFileText(null));

            // The status is cleared first, so the next assertion shows that RunScripts itself sets
            // 4 when given null lines.
            form.Thread_Status = 0;
            Harness.Helper(form).RunScripts(new object[] { null, "none.txt" });
            Assert.Equal(4, form.Thread_Status);
        }

        [Fact]
        public void LogWithoutAReportRootAndPastTheTemporaryLimit()
        {
            // Starting from a missing folder keeps report files from earlier runs from being
            // found.
            if (Directory.Exists("log_direct"))
            {
                Directory.Delete("log_direct", true);
            }
            ApduLog log = new ApduLog(".\\log_direct");
            log.SetLogRootDir("run");
            log.StartLogFile(ScriptFile("script_direct.txt", new[] { ".SLEEP 1" }));
            log.StopLogFile(ApduLog.STOP_LEVEL_2);
            Assert.Contains("Report File", log.GetReportFileText("run"));
            string report = Directory.GetFiles("log_direct", "Report_*.report", SearchOption.AllDirectories)[0];
            // Opening the report with FileShare.None throws while any other handle on it is open.
            // This shows StopLogFile has released it.
            File.Open(report, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();

            // One write of 10,240,001 characters is followed by a short write and a stop at level
            // 3. The test only requires that none of these calls throw.
            log.WriteToLog(new string('A', 10240001));
            log.WriteToLog("after the limit");
            log.StopLogFile(ApduLog.STOP_LEVEL_3);
        }

        [Fact]
        public void RepeatCountRunsTheScriptAgain()
        {
            FormMain form = Harness.Window();
            form.UI_Access(9, "m_tbEditor.Text", ".SLEEP 1");
            // RunRepeat is set to 2, and the output must then hold the sleep message twice.
            form.UI_Access(9, "m_apduHelper.RunRepeat", 2);
            // The run thread is joined next so the output is read only after both runs have
            // finished.
            form.RunScriptsThread(new object[] { new[] { ".SLEEP 1" }, "untitled" });
            ((System.Threading.Thread)form.UI_Access(8, "m_runThread")).Join();
            string output = Harness.Output(form);
            Assert.Equal(2, output.Split(new[] { "already sleep1ms" }, System.StringSplitOptions.None).Length - 1);
            Assert.Equal("Run script(left times): 0", Harness.Status(form));

            // A second series runs as many times again.
            form.RunScriptsThread(new object[] { new[] { ".SLEEP 1" }, "untitled" });
            ((System.Threading.Thread)form.UI_Access(8, "m_runThread")).Join();
            output = Harness.Output(form);
            // The output accumulates, so a count of 4 means the second series also ran twice.
            Assert.Equal(4, output.Split(new[] { "already sleep1ms" }, System.StringSplitOptions.None).Length - 1);
            Assert.Equal("Run script(left times): 0", Harness.Status(form));
        }

        /// <summary>
        /// Asserts that the line succeeded (returned 0) and returns the line number the interpreter
        /// set for the next step.
        /// </summary>
        private static int Run(AdvanceScripts scripts, string line, int lineNum)
        {
            Assert.Equal(0, scripts.ProcessAdvancedScript(ref line, ref lineNum));
            return lineNum;
        }

        [Fact]
        public void GotoJumpsBackToItsLabelAndForwardPastSkippedLines()
        {
            AdvanceScripts scripts = new AdvanceScripts();
            Assert.Equal(4, Run(scripts, ".=SETLABEL(L)", 3));
            Assert.Equal(4, Run(scripts, ".=GOTO(L)", 7));

            Run(scripts, ".=SETVALUE(X,1)", 0);
            Assert.Equal(2, Run(scripts, ".=GOTO(N)", 1));
            Assert.Equal(3, Run(scripts, ".=SETLABEL(N)", 2));
            Assert.Equal(4, Run(scripts, ".=GOTO(M)", 3));
            Assert.Equal(5, Run(scripts, ".=SETVALUE(X,2)", 4));
            Assert.Equal(6, Run(scripts, ".=SETLABEL(M)", 5));
            // X is still 1, which proves the skip. The false IF therefore returns 6 + 2 = 8,
            // passing over the next line.
            Assert.Equal(8, Run(scripts, ".=IF(.=EQUAL(.=GETVALUE(X),2))", 6));
        }

        [Fact]
        public void FalseIfSkipsALineAndAnUnknownFunctionFails()
        {
            AdvanceScripts scripts = new AdvanceScripts();
            // A false IF jumps from 0 to 2, and a true one goes on to 1. Because 10 > 9 holds, the
            // comparison is numeric: as text, "10" sorts before "9".
            Assert.Equal(2, Run(scripts, ".=IF(.=GREATER(1,2))", 0));
            Assert.Equal(1, Run(scripts, ".=IF(.=GREATER(2,1))", 0));
            Assert.Equal(1, Run(scripts, ".=IF(.=GREATER(10,9))", 0));
            // Outside an IF, a comparison only advances by one, whatever its result.
            Assert.Equal(1, Run(scripts, ".=GREATEREQUAL(1,2)", 0));

            string text = ".=STRINGADD(.=GETVALUE(S),c)";
            int textLine = 0;
            // The quotes around Ab are dropped when it is stored. The call's result replaces the
            // line text, giving Abc.
            Run(scripts, ".=SETVALUE(S,\"Ab\")", 0);
            Assert.Equal(0, scripts.ProcessAdvancedScript(ref text, ref textLine));
            Assert.Equal("Abc", text);

            string line = ".=NOSUCH(1)";
            int lineNum = 5;
            // An unknown function returns -1 and leaves lineNum at 5. Reading an undefined
            // variable inside an IF fails the same way.
            Assert.Equal(-1, scripts.ProcessAdvancedScript(ref line, ref lineNum));
            Assert.Equal(5, lineNum);
            line = ".=IF(.=GETVALUE(NOSUCH))";
            Assert.Equal(-1, scripts.ProcessAdvancedScript(ref line, ref lineNum));
        }
    }
}

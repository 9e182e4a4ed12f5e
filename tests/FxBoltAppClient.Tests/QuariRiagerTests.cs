/*
 * Tests the QuariRiager logger and Global.GetEstTime. The logger tests cover level filtering, how
 * message text is unescaped, the 30-record cap on vmLog.itemsLogs, and the arguments passed to
 * handlerCustomLog. They also check that records are appended to log.txt under the profile folder
 * only once file output is on.
 */
using ObterexGlobal;
using QuariRia;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace FxBoltAppClient.Tests {
    public class QuariRiagerTests {
        [Fact]
        public void WriteLineKeepsRecordsAtTheLevelAndPassesThemOn() {
            QuariRiager logger = new QuariRiager("logs");
            logger.SetLogLevel(5);
            List<string> calls = new List<string>();
            logger.handlerCustomLog = (sMessage, sTime, sType, nLevel, sStack) =>
                calls.Add(sMessage + "|" + sType + "|" + nLevel + "|" + (sTime == logger.vmLog.itemsLogs[0].logTime));

            // The literal is the text {\"a\":1}\r\nend. The expected {"a":1}end shows that \"
            // becomes a quote and that the \r\n pair of characters is dropped.
            logger.WriteLine("{\\\"a\\\":1}\\r\\nend", 5);
            // Level 4 is under the level 5 that was set, so this record is neither kept nor passed
            // to the handler.
            logger.WriteLine("dropped", 4);

            Assert.Equal(new[] { "{\"a\":1}end|notice|5|True" }, calls);
            Assert.Single(logger.vmLog.itemsLogs);
        }

        [Fact]
        public void TheNewestThirtyRecordsStay() {
            QuariRiager logger = new QuariRiager("logs");
            logger.SetLogLevel(1);
            // WriteLine without a level still passes a minimum level of 1.
            for (int i = 1; i <= 31; i++)
                logger.WriteLine("record " + i);

            Assert.Equal(30, logger.vmLog.itemsLogs.Count);
            // The 31st write pushed out record 1, the oldest, so index 0 holds the oldest record
            // kept.
            Assert.Equal("record 2", logger.vmLog.itemsLogs[0].logMessage);
        }

        [Fact]
        public void WriteExceptionKeepsMessageAndStack() {
            QuariRiager logger = new QuariRiager("logs");
            string sCall = null;
            logger.handlerCustomLog = (sMessage, sTime, sType, nLevel, sStack) => sCall = sMessage + "|" + sType + "|" + sStack;

            // The text is a \ b. Its lone backslash comes through unchanged, though no log level
            // was set before this call.
            logger.WriteException("a \\ b", "at Foo()", 100);

            Assert.Equal("a \\ b|exception|at Foo()", sCall);
        }

        [Fact]
        public void FileOutputAppendsOnlyWhenEnabled() {
            // A GUID prefix gives each run its own folder, so an earlier run's file can't make the
            // first assertion fail.
            string sPrefix = "logs" + Guid.NewGuid().ToString("N");
            // GetMTProfileFolder ends with a separator, so the prefix is appended straight to it.
            string sFile = Global.GetMTProfileFolder() + sPrefix + "\\log.txt";
            QuariRiager logger = new QuariRiager(sPrefix);
            logger.SetLogLevel(1);

            logger.WriteLine("not written");
            Assert.False(File.Exists(sFile));

            logger.EnableLogToFile(true);
            logger.WriteLine("written");
            logger.WriteException("failed", "stack");
            string[] lines = File.ReadAllLines(sFile);
            // Each record is written as "time [type] message" followed by a blank line, and an
            // exception puts its stack line before that blank line. Indexes 1 and 2 are used
            // because "not written" is still kept in memory, at index 0.
            Assert.Equal(new[] { logger.vmLog.itemsLogs[1].logTime + " [notice] written", "",
                logger.vmLog.itemsLogs[2].logTime + " [exception] failed", "stack", "" }, lines);
        }

        [Fact]
        public void EstTimeIsFourOrFiveHoursBehindUtc() {
            // The difference is 4 hours while Eastern daylight time is in force and 5 hours
            // otherwise.
            double nHours = Math.Round((DateTime.UtcNow - Global.GetEstTime()).TotalHours);
            Assert.Contains(nHours, new[] { 4.0, 5.0 });
        }
    }
}

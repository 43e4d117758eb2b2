/*
 * Checks that MeinLogfile moves a full log file into numbered archives, keeps only a limited
 * number of archives, and stops writing once Logging is false.
 */
using System;
using System.IO;
using Xunit;

namespace mellaNex.Tests
{
    public class MeinLogfileTests
    {
        static string Archiv(int i)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Archive_" + i + "_talnodor_log.txt");
        }

        [Fact]
        public void WriteLine_ArchiviertVolleDateiUndBehaeltMaxBackups()
        {
            string myDateiname = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logtest.txt");
            // Removes leftovers from earlier runs so the archive assertions start from nothing.
            // File.Delete does nothing for a file that is not there.
            foreach (string myDatei in new[] { myDateiname, Archiv(1), Archiv(2), Archiv(3) })
            {
                File.Delete(myDatei);
            }
            MeinLogfile myLog = new MeinLogfile(true, myDateiname, "1", "2");
            myLog.MaxSize = 10;

            myLog.WriteLine("eins");
            myLog.WriteLine("zwei");
            // Carriage returns are stripped so the check does not depend on the line-ending style.
            Assert.Equal("eins\nzwei\n", File.ReadAllText(myDateiname).Replace("\r", ""));
            Assert.False(File.Exists(Archiv(1)));

            // The expected contents show that each file ends up holding two lines. drei/vier go to
            // Archive_1 and then shift to Archive_2 when fuenf/sechs arrive, while eins/zwei are
            // pushed past Archive_2 and dropped.
            foreach (string myZeile in new[] { "drei", "vier", "fuenf", "sechs", "sieben" })
            {
                myLog.WriteLine(myZeile);
            }
            Assert.Equal("sieben", File.ReadAllText(myDateiname).Trim());
            Assert.Equal("fuenf\nsechs", File.ReadAllText(Archiv(1)).Trim().Replace("\r", ""));
            Assert.Equal("drei\nvier", File.ReadAllText(Archiv(2)).Trim().Replace("\r", ""));
            Assert.False(File.Exists(Archiv(3)));

            // The file must stay unchanged after this write.
            myLog.Logging = false;
            myLog.WriteLine("acht");
            Assert.Equal("sieben", File.ReadAllText(myDateiname).Trim());
        }
    }
}

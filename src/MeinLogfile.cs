/*
 * Appends text lines to a log file and, before each line, rotates the file once it reaches a size
 * limit. WriteLine checks the switches, calls PruefeArchiv to shift the file into numbered archive
 * copies in the application base directory, then opens, appends to and closes the file. Its public
 * fields may be changed after construction and take effect on the next line.
 */
using System;
using System.IO;


namespace mellaNex
{
    public class MeinLogfile
    {
        public Boolean Logging;
        public string Dateiname;
        public long MaxSize;
        public int MaxBackups;


        /// <summary>
        /// Size and backup count arrive as strings, and Convert.ToInt32 throws on non-numeric text.
        /// Both are raised to at least 1, and the size is given in megabytes, so "3" becomes
        /// 3145728 bytes.
        /// </summary>
        public MeinLogfile(bool myLogging, string myDateiname, string myMaxSize, string myMaxBackups)
        {
            Logging = myLogging;
            Dateiname = myDateiname;
            MaxSize = Convert.ToInt32(myMaxSize);
            if (MaxSize < 1)            // minimum is 1
            {
                MaxSize = 1;
            }
            MaxSize *= 1048576;         // Convert MB in bytes

            MaxBackups = Convert.ToInt32(myMaxBackups);
            if (MaxBackups < 1)
            {
                MaxBackups = 1;
            }
        }

        /// <summary>
        /// Rotation is checked before every write, so a line that pushes the file past the limit
        /// stays in it, and the file is moved aside on the next call.
        /// </summary>
        public void WriteLine(string str)
        {
            if (!Logging)
            {
                return;
            }
            if (Dateiname == "")
            {
                return;
            }
            PruefeArchiv(Dateiname);

            using (StreamWriter writer = new StreamWriter(Dateiname, append: true))
            {
                writer.WriteLine(str);
            }

            return;
        }

        /// <summary>
        /// For MaxBackups 3 the loop copies archive 2 to 3, 1 to 2 and the live file to 1, deleting
        /// each target first, and then deletes the live file, so the content of the oldest archive
        /// is lost. Every path and any error are written to test.txt in the base directory. Returns
        /// null on success or an error text, which WriteLine ignores.
        /// </summary>
        private string PruefeArchiv(string myDateiname)
        {
            try
            {
                string source_filename;
                string destination_filename;

                FileInfo fi = new FileInfo(myDateiname);

                using (StreamWriter writer = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"test.txt"), append: true))
                {
                    try
                    {
                        // FileInfo.Length throws if the log does not exist yet; the inner catch
                        // records that and no rotation happens.
                        if (fi.Length >= MaxSize)
                        {
                            for (int i = MaxBackups; i >= 1; i--)
                            {
                                destination_filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Archive_" + Convert.ToString(i) + "_talnodor_log.txt");
                                writer.WriteLine(destination_filename);

                                if (File.Exists(destination_filename))
                                {
                                    File.Delete(destination_filename);
                                }

                                source_filename = myDateiname;
                                if (i > 1)
                                {
                                    source_filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Archive_" + Convert.ToString(i - 1) + "_talnodor_log.txt");
                                }
                                writer.WriteLine(source_filename);

                                if (File.Exists(source_filename))
                                {
                                    File.Copy(source_filename, destination_filename);
                                }
                            }

                            if (File.Exists(myDateiname))
                            {
                                File.Delete(myDateiname);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        writer.WriteLine("Exception: " + ex.Message);
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                return "PruefeArchiv: " + e.Message;
            }

        }
    }
}

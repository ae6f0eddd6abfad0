/*
 * Extension methods, registered under the extension class name "TalverixJobs", run job-related
 * stored procedures and pass their output parameters to text files, a serial printer or the
 * caller. WriteResultToTextFile calls a PreShearo procedure and writes a comma-separated header
 * and one data row. WriteStencilToTextFile and WriteStencilToCOMPort call the same stencil
 * procedure with the same thirteen output fields. The COM version also archives its text through
 * GetStencilArchivePath and WriteStencilContentToTextFile before it sends two framed messages to
 * the port. RunTransferBatchFile starts a fixed batch file and waits for it. Each file writer
 * deletes and recreates its target first, so a file holds only the latest call's output.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Ports;
using Microsoft.VisualBasic;
using Dorsatix.IDO;

[assembly: IDOExtensionClassAssembly("Talverix")]

namespace Talverix
{
    /// <summary>
    /// Each query method opens its database session through CreateAppDB inside a using block and
    /// runs one stored procedure per call.
    /// </summary>
    [IDOExtensionClass("TalverixJobs")]
    public class Talverix : Dorsatix.IDO.ExtensionClassBase
    {

        //Declare variables

        //for Checking incoming files
        private string strSourceFilePath;
        private string strInterfaceFolder;
        private string strArchiveFolder;
        private string strErrorFolder;
        private string strErrorPath;
        private string MessageStr;
        private string SMTP;
        private string MailAddress;
        private string MsgConverted;

        /// <summary>
        /// Extension method write result of PreShearo query to text file
        /// </summary>
        [IDOMethod]
        public int WriteResultToTextFile(string strFilePath, string Job, int RetreadLevel, ref string SerialNumber, ref string PartNumber, ref string TyreSize, ref string FullorPart, ref string Comment)
        {
            // This value is never changed from 0, so callers learn the outcome from Comment: "OK"
            // on success, an exception message on failure, or empty when the guard below skips the
            // work.
            int WriteResultToTextFileRetVal = 0;
            string RouteCard;
            string Customer;
            string Manufacturer;
            string Vacuum;
            FileStream CreatedFile;

            SqlCommand Cmd = new SqlCommand();
            // All ref outputs are cleared first, so a failed or skipped call never returns the
            // values the caller passed in.
            SerialNumber = "";
            PartNumber = "";
            TyreSize = "";
            FullorPart = "";
            Comment = "";

            // If either check is true, nothing is written and every output, Comment included,
            // stays empty.
            if (Information.IsDBNull(RetreadLevel) | Information.IsDBNull(Job))
            {
            }
            else
            {
                // Comment is set before any work, so it stays "OK" only if no catch below replaces
                // it with an exception message.
                Comment = "OK";

                // KILL file if exist first
                if (System.IO.File.Exists(strFilePath))
                    File.Delete(strFilePath);

                // Create text file
                if (!File.Exists(strFilePath))
                {
                    // File.Create returns an open stream, and closing it at once releases the
                    // handle so the AppendAllText calls below can open the file again.
                    CreatedFile = File.Create(strFilePath);
                    CreatedFile.Close();
                }

                // This catches failures in opening the database or running the procedure. The file
                // then stays empty, because the header is written only after execution.
                try
                {

                    using (var AppDB = CreateAppDB())
                    {
                        // Create query
                        Cmd = new SqlCommand();
                        Cmd.CommandType = CommandType.StoredProcedure;
                        // Job and RetreadLevel are inputs, and the nine parameters added after
                        // them are read back as results. Each declared size caps the returned
                        // text; for example, SerialNumber is capped at 15 characters.
                        Cmd.CommandText = "dbo.BELLANO_QCS_PreShearoSp";
                        Cmd.Parameters.AddWithValue("@Job", Job);
                        Cmd.Parameters.AddWithValue("@RetreadLevel", RetreadLevel);
                        Cmd.Parameters.Add(new SqlParameter("@PartNumber", SqlDbType.NVarChar, 30));
                        Cmd.Parameters.Add(new SqlParameter("@RetreadStage", SqlDbType.Int));
                        Cmd.Parameters.Add(new SqlParameter("@FullorPart", SqlDbType.NVarChar, 2));
                        Cmd.Parameters.Add(new SqlParameter("@RouteCard", SqlDbType.NVarChar, 50));
                        Cmd.Parameters.Add(new SqlParameter("@Customer", SqlDbType.NVarChar, 60));
                        Cmd.Parameters.Add(new SqlParameter("@TyreSize", SqlDbType.NVarChar, 20));
                        Cmd.Parameters.Add(new SqlParameter("@SerialNumber", SqlDbType.NVarChar, 15));
                        Cmd.Parameters.Add(new SqlParameter("@Manufacturer", SqlDbType.NVarChar, 2));
                        Cmd.Parameters.Add(new SqlParameter("@Vacuum", SqlDbType.Int));

                        // ADO.NET fills parameter values after execution only for non-input
                        // directions, so these must be set before ExecuteNonQuery or the reads
                        // below would not see the procedure's results.
                        Cmd.Parameters["@PartNumber"].Direction = ParameterDirection.Output;
                        Cmd.Parameters["@RetreadStage"].Direction = ParameterDirection.Output;
                        Cmd.Parameters["@FullorPart"].Direction = ParameterDirection.Output;
                        Cmd.Parameters["@RouteCard"].Direction = ParameterDirection.Output;
                        Cmd.Parameters["@Customer"].Direction = ParameterDirection.Output;
                        Cmd.Parameters["@TyreSize"].Direction = ParameterDirection.Output;
                        Cmd.Parameters["@SerialNumber"].Direction = ParameterDirection.Output;
                        Cmd.Parameters["@Manufacturer"].Direction = ParameterDirection.Output;
                        Cmd.Parameters["@Vacuum"].Direction = ParameterDirection.Output;

                        // Execute query
                        AppDB.ExecuteNonQuery(Cmd);

                        // The header has nine column names in the same order as the values written
                        // below. The last name ends with a newline instead of a comma.
                        File.AppendAllText(strFilePath, "Part Number,");
                        File.AppendAllText(strFilePath, "Retread Stage,");
                        File.AppendAllText(strFilePath, "Full or Part,");
                        File.AppendAllText(strFilePath, "Route Card,");
                        File.AppendAllText(strFilePath, "Customer,");
                        File.AppendAllText(strFilePath, "Tyre Size,");
                        File.AppendAllText(strFilePath, "Serial No,");
                        File.AppendAllText(strFilePath, "Manufacturer,");
                        File.AppendAllText(strFilePath, "Vacuum");
                        File.AppendAllText(strFilePath, Environment.NewLine);

                        // Write to text file
                        try
                        {
                            // A NULL output arrives as DBNull, whose ToString is an empty string,
                            // so a missing field becomes an empty column rather than an error.
                            PartNumber = Cmd.Parameters["@PartNumber"].Value.ToString();
                            string RetreadStage = Cmd.Parameters["@RetreadStage"].Value.ToString();
                            FullorPart = Cmd.Parameters["@FullorPart"].Value.ToString();
                            RouteCard = Cmd.Parameters["@RouteCard"].Value.ToString();
                            Customer = Cmd.Parameters["@Customer"].Value.ToString();
                            TyreSize = Cmd.Parameters["@TyreSize"].Value.ToString();
                            SerialNumber = Cmd.Parameters["@SerialNumber"].Value.ToString();
                            Manufacturer = Cmd.Parameters["@Manufacturer"].Value.ToString();
                            Vacuum = Cmd.Parameters["@Vacuum"].Value.ToString();

                            // One data row follows in header order. For example, with PartNumber
                            // "A1" and RetreadStage "2" the row starts "A1,2," and ends with the
                            // Vacuum value and a newline.
                            File.AppendAllText(strFilePath, PartNumber + ",");
                            File.AppendAllText(strFilePath, RetreadStage + ",");
                            File.AppendAllText(strFilePath, FullorPart + ",");
                            File.AppendAllText(strFilePath, RouteCard + ",");
                            File.AppendAllText(strFilePath, Customer + ",");
                            File.AppendAllText(strFilePath, TyreSize + ",");
                            File.AppendAllText(strFilePath, SerialNumber + ",");
                            File.AppendAllText(strFilePath, Manufacturer + ",");
                            File.AppendAllText(strFilePath, Vacuum);
                            File.AppendAllText(strFilePath, Environment.NewLine);
                        }
                        catch (Exception Exc1)
                        {
                            // A failure while reading or appending leaves the header and possibly
                            // a partial row in the file. The ref outputs hold whatever was
                            // assigned before the failure.
                            Comment = Exc1.Message;
                        }
                        finally
                        {
                            AppDB.Dispose();
                        }
                    }////using AppDB
                }
                catch (Exception err)
                {
                    Comment = err.Message;
                }
            }
            return WriteResultToTextFileRetVal;
        }

        /// <summary>
        /// Extension method to run batch file for copying PreShearo textfile to Stencil
        /// </summary>
        [IDOMethod]
        public int RunTransferBatchFile()
        {
            // The path is fixed; no arguments are passed and the process uses default start
            // settings.
            string BatchFilePath = @"C:\tqueue\Transfer.bat";
            var P = new System.Diagnostics.Process();
            int RunTransferBatchFileRetVal = 0;

            try
            {
                // A missing batch file gives -1 without starting anything.
                if (File.Exists(BatchFilePath))
                {
                    P.StartInfo.FileName = BatchFilePath;
                    P.Start();
                    // This blocks until the batch process exits, so the caller resumes only after
                    // it has finished. The batch's exit code is not examined, so 0 means only that
                    // it ran.
                    P.WaitForExit();
                }
                else
                {
                    RunTransferBatchFileRetVal = -1;
                }
            }
            catch (Exception Exc)
            {
                // Any failure to start the process or wait for it also gives -1.
                RunTransferBatchFileRetVal = -1;
            }
            finally
            {
                // This runs on every path and releases the Process object's resources whether or
                // not it was started.
                P.Close();
            }
            return RunTransferBatchFileRetVal;
        }

        /// <summary>
        /// Extension method to write stencil result to text file
        /// </summary>
        [IDOMethod]
        public int WriteStencilToTextFile(string strFilePath, string Job, int Suffix)
        {
            // Returns 0, or -1 when the query or a write fails; the file may then be short or empty.
            int WriteStencilToTextFileRetVal = 0;
            string strAltText;
            FileStream CreatedFile;

            SqlCommand Cmd = new SqlCommand();

            // KILL file if exist first
            if (System.IO.File.Exists(strFilePath))
                File.Delete(strFilePath);

            // Create text file
            if (!File.Exists(strFilePath))
            {
                // This is the same create-and-close step as above, so the file exists, empty, even
                // if the query later fails.
                CreatedFile = File.Create(strFilePath);
                CreatedFile.Close();
            }


            try
            {

                using (var AppDB = CreateAppDB())
                {

                    // Create query
                    Cmd = new SqlCommand();
                    Cmd.CommandType = CommandType.StoredProcedure;
                    // Job and Suffix select the record, and the thirteen parameters below return
                    // the stencil fields. Each size caps its value; for example, CustomerShortName
                    // is capped at 17 characters.
                    Cmd.CommandText = "dbo.BELLANO_QCS_StencilPrintSp";
                    Cmd.Parameters.AddWithValue("@Job", Job);
                    Cmd.Parameters.AddWithValue("@Suffix", Suffix);
                    Cmd.Parameters.Add(new SqlParameter("@CustomerShortName", SqlDbType.NVarChar, 17));
                    Cmd.Parameters.Add(new SqlParameter("@PartNumber", SqlDbType.NVarChar, 12));
                    Cmd.Parameters.Add(new SqlParameter("@PlyRating", SqlDbType.NVarChar, 4));
                    Cmd.Parameters.Add(new SqlParameter("@SerialNumber", SqlDbType.NVarChar, 17));
                    Cmd.Parameters.Add(new SqlParameter("@PatternType", SqlDbType.NVarChar, 3));
                    Cmd.Parameters.Add(new SqlParameter("@OutgoingRetreadLevel", SqlDbType.NVarChar, 3));
                    Cmd.Parameters.Add(new SqlParameter("@CurrentDateStr", SqlDbType.NVarChar, 5));
                    Cmd.Parameters.Add(new SqlParameter("@PlantNumber", SqlDbType.NVarChar, 2));
                    Cmd.Parameters.Add(new SqlParameter("@LoadRating", SqlDbType.NVarChar, 17));
                    Cmd.Parameters.Add(new SqlParameter("@SkidDepth", SqlDbType.NVarChar, 9));
                    Cmd.Parameters.Add(new SqlParameter("@SpeedRating", SqlDbType.NVarChar, 7));
                    Cmd.Parameters.Add(new SqlParameter("@TSOC62", SqlDbType.NVarChar, 7));
                    Cmd.Parameters.Add(new SqlParameter("@ETSOC62", SqlDbType.NVarChar, 8));

                    // The Output direction must be set before execution, or the values read below
                    // would not come back from the procedure.
                    Cmd.Parameters["@CustomerShortName"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@PartNumber"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@PlyRating"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@SerialNumber"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@PatternType"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@OutgoingRetreadLevel"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@CurrentDateStr"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@PlantNumber"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@LoadRating"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@SkidDepth"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@SpeedRating"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@TSOC62"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@ETSOC62"].Direction = ParameterDirection.Output;
                    // Execute query
                    AppDB.ExecuteNonQuery(Cmd);

                    // Write to text file
                    try
                    {
                        // Seven lines are written: customer short name; part number and ply
                        // rating; serial number; pattern type, outgoing retread level, date text
                        // and plant number; load rating; skid depth and speed rating; TSOC62 and
                        // ETSOC62.
                        File.AppendAllText(strFilePath, Cmd.Parameters["@CustomerShortName"].Value.ToString());
                        File.AppendAllText(strFilePath, Environment.NewLine);

                        // Fields on one line are joined by one space; for example, part "A12" and
                        // ply "16" give "A12 16".
                        File.AppendAllText(strFilePath, Cmd.Parameters["@PartNumber"].Value.ToString() + " ");
                        File.AppendAllText(strFilePath, Cmd.Parameters["@PlyRating"].Value.ToString());
                        File.AppendAllText(strFilePath, Environment.NewLine);

                        File.AppendAllText(strFilePath, Cmd.Parameters["@SerialNumber"].Value.ToString());
                        File.AppendAllText(strFilePath, Environment.NewLine);

                        File.AppendAllText(strFilePath, Cmd.Parameters["@PatternType"].Value.ToString() + " ");
                        File.AppendAllText(strFilePath, Cmd.Parameters["@OutgoingRetreadLevel"].Value.ToString() + " ");
                        // Two spaces separate the date text from the plant number here, while the
                        // COM version uses a single space.
                        File.AppendAllText(strFilePath, Cmd.Parameters["@CurrentDateStr"].Value.ToString() + "  ");
                        File.AppendAllText(strFilePath, Cmd.Parameters["@PlantNumber"].Value.ToString());
                        File.AppendAllText(strFilePath, Environment.NewLine);

                        File.AppendAllText(strFilePath, Cmd.Parameters["@LoadRating"].Value.ToString());
                        File.AppendAllText(strFilePath, Environment.NewLine);

                        File.AppendAllText(strFilePath, Cmd.Parameters["@SkidDepth"].Value.ToString() + " ");
                        File.AppendAllText(strFilePath, Cmd.Parameters["@SpeedRating"].Value.ToString());
                        File.AppendAllText(strFilePath, Environment.NewLine);

                        // Two spaces also separate these two values.
                        File.AppendAllText(strFilePath, Cmd.Parameters["@TSOC62"].Value.ToString() + "  ");
                        File.AppendAllText(strFilePath, Cmd.Parameters["@ETSOC62"].Value.ToString());
                        File.AppendAllText(strFilePath, Environment.NewLine);
                    }
                    catch (Exception Exc2)
                    {
                        // The message stays local, so the caller sees only -1 and whatever lines
                        // were appended before the failure.
                        strAltText = Exc2.Message;
                        WriteStencilToTextFileRetVal = -1;
                    }
                    finally
                    {
                        AppDB.Dispose();
                    }
                } ////using AppDB
            }
            catch (Exception err)
            {
                  // This covers failures in opening the database or executing the query, which
                  // leave the file empty.
                  strAltText = err.Message;
                  WriteStencilToTextFileRetVal = -1;
            }
            return WriteStencilToTextFileRetVal;
        }

        /// <summary>
        /// Extension method to write stencil result to a Stencil Printer via COM Port
        /// </summary>
        [IDOMethod]
        public int WriteStencilToCOMPort(string strCOMPortName, string Job, int Suffix, ref string Content)
        {
            // Every return path hands back this value unchanged, so the result is always 0 and
            // success or failure shows only in Content.
            int WriteStencilToCOMPortRetVal = 0;
            string strAltText;

            SqlCommand Cmd = new SqlCommand();

            // Content is cleared so the error branches below append to an empty string rather than
            // to the caller's input.
            Content = "";

            try
            {

                using (var AppDB = CreateAppDB())
                {

                    // Create query
                    Cmd = new SqlCommand();
                    Cmd.CommandType = CommandType.StoredProcedure;
                    Cmd.CommandText = "dbo.BELLANO_QCS_StencilPrintSp";
                    Cmd.Parameters.AddWithValue("@Job", Job);
                    Cmd.Parameters.AddWithValue("@Suffix", Suffix);

                    Cmd.Parameters.Add(new SqlParameter("@CustomerShortName", SqlDbType.NVarChar, 17));
                    Cmd.Parameters.Add(new SqlParameter("@PartNumber", SqlDbType.NVarChar, 12));
                    Cmd.Parameters.Add(new SqlParameter("@PlyRating", SqlDbType.NVarChar, 4));
                    Cmd.Parameters.Add(new SqlParameter("@SerialNumber", SqlDbType.NVarChar, 17));
                    Cmd.Parameters.Add(new SqlParameter("@PatternType", SqlDbType.NVarChar, 3));
                    Cmd.Parameters.Add(new SqlParameter("@OutgoingRetreadLevel", SqlDbType.NVarChar, 3));
                    Cmd.Parameters.Add(new SqlParameter("@CurrentDateStr", SqlDbType.NVarChar, 5));
                    Cmd.Parameters.Add(new SqlParameter("@PlantNumber", SqlDbType.NVarChar, 2));
                    Cmd.Parameters.Add(new SqlParameter("@LoadRating", SqlDbType.NVarChar, 17));
                    Cmd.Parameters.Add(new SqlParameter("@SkidDepth", SqlDbType.NVarChar, 9));
                    Cmd.Parameters.Add(new SqlParameter("@SpeedRating", SqlDbType.NVarChar, 7));
                    Cmd.Parameters.Add(new SqlParameter("@TSOC62", SqlDbType.NVarChar, 7));
                    Cmd.Parameters.Add(new SqlParameter("@ETSOC62", SqlDbType.NVarChar, 8));

                    Cmd.Parameters["@CustomerShortName"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@PartNumber"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@PlyRating"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@SerialNumber"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@PatternType"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@OutgoingRetreadLevel"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@CurrentDateStr"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@PlantNumber"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@LoadRating"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@SkidDepth"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@SpeedRating"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@TSOC62"].Direction = ParameterDirection.Output;
                    Cmd.Parameters["@ETSOC62"].Direction = ParameterDirection.Output;

                    // Execute query
                    try
                    {

                        // Execution sits inside this try, so a failure here is reported as " err4:
                        // " in Content rather than by the outer handler.
                        AppDB.ExecuteNonQuery(Cmd);

                        // These are the same seven lines as in the text file version, but each
                        // ends with a carriage return only, and the date and plant number are
                        // separated by one space. For example, customer "ACME", part "A12" and ply
                        // "16" start the text as "ACME\rA12 16\r".
                        Content = Cmd.Parameters["@CustomerShortName"].Value.ToString() + "\r"
                                + Cmd.Parameters["@PartNumber"].Value.ToString() + " " + Cmd.Parameters["@PlyRating"].Value.ToString() + "\r"
                                + Cmd.Parameters["@SerialNumber"].Value.ToString() + "\r"
                                + Cmd.Parameters["@PatternType"].Value.ToString() + " " + Cmd.Parameters["@OutgoingRetreadLevel"].Value.ToString() + " " + Cmd.Parameters["@CurrentDateStr"].Value.ToString() + " " + Cmd.Parameters["@PlantNumber"].Value.ToString() + "\r"
                                + Cmd.Parameters["@LoadRating"].Value.ToString() + "\r"
                                + Cmd.Parameters["@SkidDepth"].Value.ToString() + " " + Cmd.Parameters["@SpeedRating"].Value.ToString() + "\r"
                                + Cmd.Parameters["@TSOC62"].Value.ToString() + "  " + Cmd.Parameters["@ETSOC62"].Value.ToString() + "\r";

                        // The archive copy is written before the port is opened, so it exists even
                        // when printing fails. An invalid Job makes GetStencilArchivePath throw,
                        // which lands in the " err4: " handler and skips printing.
                        WriteStencilContentToTextFile(GetStencilArchivePath(Job), Content);

                        // The port runs at 9600 baud with 8 data bits, no parity, one stop bit and
                        // XON/XOFF flow control. A write blocked longer than 500 ms throws a
                        // TimeoutException, which is caught below.
                        SerialPort serialPort = new SerialPort();

                        serialPort.PortName = strCOMPortName;
                        serialPort.BaudRate = 9600;
                        serialPort.Parity = Parity.None;
                        serialPort.DataBits = 8;
                        serialPort.StopBits = StopBits.One;
                        serialPort.Handshake = Handshake.XOnXOff;
                        serialPort.ReadTimeout = 500;
                        serialPort.WriteTimeout = 500;

                        try
                        {
                            //has to be open the COM port else it wont be able to print
                            serialPort.Open();
                        }
                        catch (Exception exc)
                        {
                            // If the port cannot be opened, Content is replaced by a fixed message
                            // and the method returns 0 at once. The finally below still disposes
                            // AppDB.
                            strAltText = exc.Message;

                            Content = "Failed to print on a Stencil Printer - Make sure Stencil Printer is connected to the correct COM port and try again";
                            return WriteStencilToCOMPortRetVal;
                        }

                        try
                        {
                            // Send Information to Stencil Printer via COM Port
                            serialPort.Write("\u0002001305900060013050500600130420006001303350060013025000600130165006001300800060" + "\u0003" + "\r");
                            serialPort.Write("\u00021" + Content + "\u0003" + "\r");
                        }
                        catch (Exception Exc1)
                        {
                            strAltText = Exc1.Message;

                            // A write failure appends " err2: " and the full exception text, so
                            // Content then carries both the stencil text and the error.
                            Content = Content + " err2: " + Exc1.ToString();
                        }
                        finally
                        {
                            // The port is closed and disposed only when it is still open.
                            if (serialPort.IsOpen)
                            {
                                serialPort.Close();
                                serialPort.Dispose();
                            }
                        }
                    }
                    catch (Exception Exc)
                    {
                        strAltText = Exc.Message;
                        // This catches query, archive and port-setup failures. Content may already
                        // hold the stencil text ahead of " err4: ".
                        Content = Content + " err4: " + Exc.ToString();
                    }
                    finally
                    {
                        AppDB.Dispose();
                    }
                } ////using AppDB
            }
            catch (Exception err)
            {

                  strAltText = err.Message;

                  // This is reached when opening the database fails, so Content holds only " err5:
                  // " and the exception text.
                  Content = Content + " err5: " + err.ToString();
            }
            return WriteStencilToCOMPortRetVal;
        }

        /// <summary>
        /// Extension method to write stencil content to .txt file (for archive purpose)
        /// </summary>
        [IDOMethod]
        public int WriteStencilContentToTextFile(string strFilePath, string strContentText)
        {
            FileStream CreatedFile;
            // The method returns 0 when it finishes. It has no catch, so a delete, create or
            // append failure propagates to the caller as an exception.
            int WriteStencilContentToTextFileRetVal = 0;

            // KILL file if exist first
            if (System.IO.File.Exists(strFilePath))
                File.Delete(strFilePath);

            // Create text file
            if (!File.Exists(strFilePath))
            {
                CreatedFile = File.Create(strFilePath);
                CreatedFile.Close();
            }

            // The text is written exactly as given, so the COM content keeps its carriage-return
            // line endings.
            File.AppendAllText(strFilePath, strContentText);
            return WriteStencilContentToTextFileRetVal;
        }

        /// <summary>
        /// Builds the archive file path for a job inside the Stencil folder
        /// </summary>
        private static string GetStencilArchivePath(string Job)
        {
            // GetFullPath normalises the base and keeps its trailing backslash, so the prefix test
            // below cannot match a sibling folder such as one named Stencil2.
            string baseFolder = Path.GetFullPath(@"C:\TALVERIX\Syteline\Stencil\");
            // Combining and normalising resolves any ".." in Job, and a rooted Job replaces the
            // base entirely. For example, "J100" gives C:\TALVERIX\Syteline\Stencil\J100.txt,
            // while "..\J100" gives C:\TALVERIX\Syteline\J100.txt.
            string fullPath = Path.GetFullPath(Path.Combine(baseFolder, Job + ".txt"));

            // The result must lie inside the base folder, compared case-insensitively as Windows
            // paths are. The "..\J100" example above fails this test and throws.
            if (!fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Job does not form a valid stencil archive file name.", "Job");

            return fullPath;
        }
    }
}

/*
 * Tests the Talverix plug-in by invoking its methods on the TalverixJobs IDO through the shared
 * runtime fixture. The constructor imports the plug-in and one job row only when the database has
 * no Talverix assembly yet, so every test reads the same J100 job. The methods read the job and
 * write text files, run a batch file, or send stencil frames to a serial port. Each test checks
 * the return value, the output parameters and the bytes produced. The port test stands a socat
 * pseudo-terminal pair in for the printer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Dorsatix.IDO.Protocol;
using Xunit;

namespace Dorsatix.IDO.Tests
{
    /// <summary>
    /// The Talverix plug-in, imported into the database and invoked as the runtime calls it; its
    /// fixed paths name files in the working directory, the runtime fixture's folder.
    /// </summary>
    [Collection("Runtime")]
    public class TalverixTests
    {
        private readonly RuntimeFixture runtime;

        public TalverixTests(RuntimeFixture runtime)
        {
            this.runtime = runtime;
            // SQLite returns COUNT(*) as a 64-bit integer, so the boxed result is compared with
            // 0L. The import then runs once for the whole collection, since the fixture and its
            // database are shared.
            if (runtime.Scalar("SELECT COUNT(*) FROM ido_CustomAssembly WHERE AssemblyName = 'Talverix'").Equals(0L))
            {
                IDORuntime.ImportExtensionClassAssembly(RuntimeFixture.ConfigName, null, RuntimeFixture.Image("Talverix"), null);
                runtime.Sql(
                    "INSERT INTO TalverixJobs (Job, Suffix, RetreadStage, RetreadLevel, PartNumber, FullorPart, RouteCard, Customer, CustomerShortName, TyreSize, SerialNumber, " +
                    "Manufacturer, Vacuum, PlyRating, PatternType, PlantNumber, LoadRating, SkidDepth, SpeedRating, TSOC62, ETSOC62) VALUES " +
                    "('J100', 0, 2, 'R2', 'P-315', 'F', 'RC-7', 'Road Haulage Ltd', 'ROAD HAULAGE', '315/80R22.5', 'SN123', 'MI', 1, '18PR', 'XZA', '04', '156/150L', '16MM', 'L', 'ECE', 'R109')");
                // Drops cached metadata, so the next IDO is built from the tables as they stand
                // after the import.
                IDORuntime.DiscardMetadataCache();
            }
        }

        private InvokeResponseData Invoke(string method, params object[] parameters)
        {
            return runtime.Invoke("TalverixJobs", method, parameters);
        }

        private string Stencil()
        {
            // The stencil of job J100 is seven fields, each ended by a carriage return. The fourth
            // line carries the day and month of the current date in dd/MM form.
            return "ROAD HAULAGE\rP-315 18PR\rSN123\rXZA R2 " + DateTime.Now.ToString("dd/MM") + " 04\r156/150L\r16MM L\rECE  R109\r";
        }

        [Fact]
        public void WriteResultToTextFileWritesTheHeaderAndTheJobsRow()
        {
            string file = Path.Combine(runtime.Folder, "preshearo.csv");
            // The arguments are the output file, the job, retread stage 2, and five null output
            // parameters at positions 3 to 7 for the plug-in to fill.
            InvokeResponseData response = Invoke("WriteResultToTextFile", file, "J100", 2, IDONull.Value, IDONull.Value, IDONull.Value, IDONull.Value, IDONull.Value);
            Assert.Equal("0", response.ReturnValue);
            Assert.Equal("Part Number,Retread Stage,Full or Part,Route Card,Customer,Tyre Size,Serial No,Manufacturer,Vacuum" + Environment.NewLine +
                "P-315,2,F,RC-7,Road Haulage Ltd,315/80R22.5,SN123,MI,1" + Environment.NewLine, File.ReadAllText(file));
            // The outputs come back as the serial number, part number, tyre size, full-or-part
            // flag and "OK".
            Assert.Equal(new[] { "SN123", "P-315", "315/80R22.5", "F", "OK" }, new[] { 3, 4, 5, 6, 7 }.Select(i => response.Parameters[i].Value));

            response = Invoke("WriteResultToTextFile", file, "J999", 1, IDONull.Value, IDONull.Value, IDONull.Value, IDONull.Value, IDONull.Value);
            Assert.Equal(",,,,,,,," + Environment.NewLine, File.ReadAllLines(file)[1] + Environment.NewLine);
            Assert.Equal("OK", response.Parameters[7].Value);
        }

        [Fact]
        public void RunTransferBatchFileRunsWhatStandsAtItsPath()
        {
            // On Unix the backslashes are ordinary characters, so this path is a single file with
            // that whole name in the runtime folder. That folder is the working directory, where
            // the plug-in's fixed path resolves.
            string batch = Path.Combine(runtime.Folder, @"C:\tqueue\Transfer.bat");
            // With no batch file present, the method returns -1.
            Assert.Equal("-1", Invoke("RunTransferBatchFile").ReturnValue);

            // A shell script made executable for the owner serves as the batch file. It writes its
            // output relative to the working directory.
            File.WriteAllText(batch, "#!/bin/sh\necho copied > transfer.out\n");
            File.SetUnixFileMode(batch, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            try
            {
                Assert.Equal("0", Invoke("RunTransferBatchFile").ReturnValue);
                Assert.Equal("copied\n", File.ReadAllText(Path.Combine(runtime.Folder, "transfer.out")));
            }
            finally
            {
                // Removed so a later run starts again from the missing-file case.
                File.Delete(batch);
            }
        }

        [Fact]
        public void WriteStencilToTextFileWritesTheSevenLines()
        {
            string file = Path.Combine(runtime.Folder, "stencil.txt");
            Assert.Equal("0", Invoke("WriteStencilToTextFile", file, "J100", 0).ReturnValue);
            // ReadAllLines also splits on the bare carriage returns. Unlike the port output, this
            // file has two spaces before the plant number.
            Assert.Equal(new[] { "ROAD HAULAGE", "P-315 18PR", "SN123", "XZA R2 " + DateTime.Now.ToString("dd/MM") + "  04", "156/150L", "16MM L", "ECE  R109" },
                File.ReadAllLines(file));
        }

        [Fact]
        public void WriteStencilContentToTextFileReplacesTheFile()
        {
            string file = Path.Combine(runtime.Folder, "content.txt");
            File.WriteAllText(file, "old content");
            // The given content replaces the old file text exactly, carriage return included.
            Assert.Equal("0", Invoke("WriteStencilContentToTextFile", file, "line\r").ReturnValue);
            Assert.Equal("line\r", File.ReadAllText(file));
        }

        [Fact]
        public void WriteStencilToCOMPortArchivesThenSendsTheTwoFrames()
        {
            // The Stencil archive folder, as the class names it.
            string archive = (string)typeof(Talverix.Talverix).GetMethod("GetStencilArchivePath", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "J100" });
            // The folder must exist, since the archive text is written there as well as sent to
            // the port.
            Directory.CreateDirectory(Path.GetDirectoryName(archive));

            string printer = Path.Combine(runtime.Folder, "printer");
            string reader = Path.Combine(runtime.Folder, "reader");
            // socat links two pseudo-terminals, so bytes written to the printer link can be read
            // at the reader link.
            using (Process socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + printer + " pty,raw,echo=0,link=" + reader)))
            {
                try
                {
                    // Waits at most 100 times 50 ms, five seconds, for socat to create both links.
                    for (int i = 0; i < 100 && !(File.Exists(printer) && File.Exists(reader)); i++)
                        Thread.Sleep(50);
                    // The reading end is opened before the invoke, so it is already held while the
                    // plug-in writes.
                    using (FileStream read = new FileStream(reader, FileMode.Open, FileAccess.Read))
                    {
                        // The fourth parameter is a null output that returns the stencil text that
                        // was sent.
                        InvokeResponseData response = Invoke("WriteStencilToCOMPort", printer, "J100", 0, IDONull.Value);
                        Assert.Equal("0", response.ReturnValue);
                        Assert.Equal(Stencil(), response.Parameters[3].Value);
                        Assert.Equal(Stencil(), File.ReadAllText(archive));

                        string expected = "\u0002001305900060013050500600130420006001303350060013025000600130165006001300800060\u0003\r\u00021" + Stencil() + "\u0003\r";
                        byte[] buffer = new byte[expected.Length];
                        int got = 0;
                        // Read may return fewer bytes than asked, so reading loops until the
                        // buffer is full. ASCII makes its length equal the character count.
                        while (got < buffer.Length)
                            got += read.Read(buffer, got, buffer.Length - got);
                        Assert.Equal(expected, Encoding.ASCII.GetString(buffer));
                    }
                }
                finally
                {
                    // Kills socat, which removes the links that the failure cases below rely on.
                    socat.Kill();
                }
            }

            // A port path that does not exist gives the fixed message in parameter 3 instead of an
            // exception.
            Assert.Equal("Failed to print on a Stencil Printer - Make sure Stencil Printer is connected to the correct COM port and try again",
                Invoke("WriteStencilToCOMPort", Path.Combine(runtime.Folder, "noport"), "J100", 0, IDONull.Value).Parameters[3].Value);
            // A job containing "../" is refused when the archive file name is built, and the error
            // text comes back in parameter 3.
            Assert.Contains(" err4: System.ArgumentException: Job does not form a valid stencil archive file name.",
                Invoke("WriteStencilToCOMPort", printer, "../J100", 0, IDONull.Value).Parameters[3].Value);
        }
    }
}

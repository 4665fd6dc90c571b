/*
 * Stands in for another executable: it starts the target with the same arguments, relays this
 * console's input, output and error to and from it, and appends each relayed line with a tag to a
 * shared log file. Main starts the child with all three streams redirected. Two threads copy its
 * output and error, and the main thread copies input. RunSafe wraps each of these three paths, so
 * an exception is logged instead of thrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;


namespace TestCmd
{
    class Program
    {
        static string logPath = @"D:\testCmd.log";
        /// <summary>
        /// Reads the target path from a text file next to this executable, named with .txt in place
        /// of .exe. If that file is absent, it falls back to this executable's path with .exe
        /// replaced by _.exe.
        /// </summary>
        static string GetRealExePath() {
            string cfg=Process.GetCurrentProcess().MainModule.FileName;
            cfg=cfg.Replace(".exe", ".txt");
            if (!File.Exists(cfg)) {
                return Process.GetCurrentProcess().MainModule.FileName.Replace(".exe", "_.exe");
            }
            else {
                string realExePath = File.ReadAllText(cfg);
                // Only trailing CR and LF are removed, so a config file ending in a newline still
                // gives a usable path.
                realExePath = realExePath.TrimEnd('\r', '\n');
                return realExePath;
            }
        }
        static void WriteLog(string path,string type ,string log) {
            // Produces, for example, "[TestCmd    \t4120    \tout    \t14:05:09] hello": process
            // name, id, tag, local time, then the message.
            log = String.Format("[{0}    \t{1}    \t{2}    \t{3}] {4}", Process.GetCurrentProcess().ProcessName, Process.GetCurrentProcess().Id, type, DateTime.Now.ToString("HH:mm:ss"), log);
            if (!File.Exists(path))
            {
                File.Create(path).Close();
            }
            FileStream fileStream = null;
            // FileShare.None gives each writer the file to itself, so a writer blocked by another
            // process retries every 100 ms with no limit.
            while (true)
            {
                try
                {
                    fileStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None);
                    break;
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            StreamWriter sw= new StreamWriter(fileStream);
            sw.WriteLine(log);
            sw.Close();
            fileStream.Close();
        }
        static void Main(string[] args)
        {
            RunSafe(()=>
            {
                // The joined string, such as "a b c " for the arguments "a" and "b c", only goes
                // to the log. The child receives the args array itself.
                string arg = "";
                foreach (var item in args)
                {
                    arg += item +" ";
                }
                WriteLog(logPath,"beg",Process.GetCurrentProcess().MainModule.FileName);
                WriteLog(logPath, "exe",GetRealExePath());
                WriteLog(logPath, "arg", arg);
                // The config file is read again here. Because stdin is redirected, the child gets
                // input only through the loop below.
                var pro=Process.Start(new ProcessStartInfo(GetRealExePath(), args) { UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=true});
                // Ends this process once the child exits, so the main loop blocked in
                // Console.ReadLine does not keep it alive.
                // The last of the two readers to end does it, with the child's exit code.
                int open = 2;
                Action ended = () =>
                {
                    if (System.Threading.Interlocked.Decrement(ref open) == 0)
                    {
                        // A reader reaching the end of its stream does not mean the child has
                        // exited, so the code waits before ExitCode is read.
                        pro.WaitForExit();
                        Environment.Exit(pro.ExitCode);
                    }
                };
                new System.Threading.Thread(() =>
                {
                    RunSafe(() =>
                    {
                        var text = pro.StandardOutput.ReadLine();
                        while (text != null)
                        {
                            Console.WriteLine(text);
                            WriteLog(logPath, "out", text);
                            text = pro.StandardOutput.ReadLine();
                        }
                        ended();
                    });
                }).Start();

                new System.Threading.Thread(() => {
                    RunSafe(() => {
                        var text = pro.StandardError.ReadLine();
                        while (text != null)
                        {
                            Console.Error.WriteLine(text);
                            WriteLog(logPath, "err", text);
                            text = pro.StandardError.ReadLine();
                        }
                        ended();
                    });
                }).Start();
                // Relays console input line by line until the child exits.
                // At the end of input, closes the child's stdin so that it sees the end too.
                while (!pro.HasExited)
                {
                    var text = Console.ReadLine();
                    if (text != null)
                    {
                        WriteLog(logPath, "in", text);
                        pro.StandardInput.WriteLine(text);
                    }
                    else
                    {
                        // Closing stdin lets the child finish. The reader threads then end this
                        // process with the child's exit code.
                        pro.StandardInput.Close();
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Exceptions are logged as message and stack trace, then swallowed, so a thread that fails
        /// just stops.
        /// The exit code becomes 1, unless the child's exit code is passed on.
        /// </summary>
        private static void RunSafe(System.Threading.ThreadStart start)
        {
            // On the main thread this also covers a failed Process.Start, which is logged before
            // the process exits with code 1.
            try
            {
                start.Invoke();
            }catch(Exception ex)
            {
                WriteLog(logPath, "ex1", ex.Message);
                WriteLog(logPath, "ex2", ex.StackTrace);
                Environment.ExitCode = 1;
            }
        }
    }
}

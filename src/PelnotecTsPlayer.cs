/*
 * Opens one video file in ffplay, taken from this program's folder, and reports any failure in a
 * message box. Main requires exactly one argument. NormalizeVideoPath and ResolveVideoPath turn it
 * into an absolute path to an existing, non-empty file with a listed video extension.
 * CreateStartInfo then builds a hidden ffplay process whose command line comes from
 * PlayerArguments, quoted by JoinArguments. The ffplay error stream is collected up to a cap and
 * shown only if ffplay exits with a non-zero code, and the single argument --self-test instead
 * checks quoting, start settings and path rules on the console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal static class PelnotecTsPlayer
{
    private const string AppTitle = "成势录像播放器";
    /// <summary>
    /// Set only in the child's environment block, so ffplay's SDL renderer is told to use software
    /// rendering while this process's own environment stays as it was.
    /// </summary>
    private const string SoftwareRenderVariable = "SDL_RENDER_DRIVER";
    /// <summary>
    /// This caps the collected ffplay error text in characters. Each kept line also gets a line
    /// break, so the total can run slightly past the cap.
    /// </summary>
    private const int MaxErrorLength = 4096;

    /// <summary>
    /// Matched against Path.GetExtension, which includes the dot. The comparer makes ".TS" and
    /// ".ts" equal.
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".ts", ".mp4", ".mkv", ".mov", ".flv", ".avi", ".m4v", ".webm", ".mts", ".m2ts", ".mpg", ".mpeg", ".wmv"
    };

    /// <summary>
    /// Used only by the self-test, to split a quoted command line by the Windows rules and compare
    /// the pieces with the original strings.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CommandLineToArgvW(string commandLine, out int argumentCount);

    /// <summary>
    /// Frees the single block that CommandLineToArgvW returns, which holds both the pointer array
    /// and the strings.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern IntPtr LocalFree(IntPtr memory);

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--self-test")
        {
            try
            {
                SelfTest();
                Console.WriteLine("SELF_TEST_OK");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
                return 1;
            }
        }

        try
        {
            if (args.Length != 1)
            {
                throw new ArgumentException("请从资源管理器打开一个录像文件，或将一个录像文件拖到本程序上。一次只能打开一个文件。");
            }

            string videoPath = ResolveVideoPath(args[0]);
            string ffplay = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffplay.exe");
            if (!File.Exists(ffplay))
            {
                throw new FileNotFoundException("播放器组件缺失。请重新安装成势录像播放器，确保 ffplay.exe 与本程序位于同一文件夹。");
            }

            // This builder is filled from a thread-pool callback while Main waits, so every read
            // and write locks on the builder itself.
            StringBuilder errors = new StringBuilder();
            using (Process process = new Process())
            {
                process.StartInfo = CreateStartInfo(ffplay, videoPath);
                process.ErrorDataReceived += (sender, e) =>
                {
                    // A null Data marks the end of the stream, not an empty line.
                    if (e.Data == null)
                    {
                        return;
                    }

                    lock (errors)
                    {
                        // For example, with 4000 characters stored and a 200-character line, only
                        // 96 characters are kept. Once the length reaches the cap, nothing more is
                        // added.
                        int remaining = MaxErrorLength - errors.Length;
                        if (remaining > 0)
                        {
                            errors.AppendLine(e.Data.Substring(0, Math.Min(e.Data.Length, remaining)));
                        }
                    }
                };

                if (!process.Start())
                {
                    throw new InvalidOperationException("无法启动播放器组件。");
                }

                // Asynchronous reading can only begin once the process is running. WaitForExit
                // then blocks until ffplay closes.
                process.BeginErrorReadLine();
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    string errorText;
                    lock (errors)
                    {
                        errorText = errors.ToString().Trim();
                    }

                    throw new InvalidOperationException(
                        "无法播放这个录像文件。录制刚开始时请等待几秒后重试；本程序不会修改或停止录像。\r\n\r\n文件：" + videoPath +
                        "\r\n退出码：" + process.ExitCode +
                        (errorText.Length > 0 ? "\r\n\r\n" + errorText : ""));
                }
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Every failure, including the argument and file checks above, ends in this dialog
            // with exit code 1.
            MessageBox.Show(ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return 1;
        }
    }

    /// <summary>
    /// Returns the normalized path only when the file exists and has at least one byte. An empty
    /// file is refused with its own message asking to reopen once data is written.
    /// </summary>
    private static string ResolveVideoPath(string value)
    {
        string path = NormalizeVideoPath(value);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("录像文件不存在，或目前无法访问：\r\n" + path);
        }

        if (new FileInfo(path).Length == 0L)
        {
            throw new InvalidOperationException("录像文件暂时为空，请等录制写入画面后重新打开。\r\n" + path);
        }

        return path;
    }

    private static string NormalizeVideoPath(string value)
    {
        // Refuses option-like strings, URLs and protocols, and Win32 device or extended-length
        // prefixes in either slash direction, before the file system is touched. Plain drive paths
        // and UNC paths pass.
        if (string.IsNullOrWhiteSpace(value)
            || value.StartsWith("--", StringComparison.Ordinal)
            || value.IndexOf("://", StringComparison.Ordinal) >= 0
            || value.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("\\\\.\\", StringComparison.Ordinal)
            || value.StartsWith("\\\\?\\", StringComparison.Ordinal)
            || value.StartsWith("//./", StringComparison.Ordinal)
            || value.StartsWith("//?/", StringComparison.Ordinal))
        {
            throw new ArgumentException("请提供一个本地或共享文件夹中的录像文件；本程序不接受网址、设备路径或命令参数。");
        }

        // Relative paths resolve against the current folder, so the existence checks and ffplay
        // see the same absolute file.
        string fullPath = Path.GetFullPath(value);
        if (!VideoExtensions.Contains(Path.GetExtension(fullPath)))
        {
            throw new ArgumentException("请选择 TS、MP4、MKV 等视频文件。");
        }

        return fullPath;
    }

    /// <summary>
    /// The self-test expects 16 entries, with -window_title at index 8 and -i followed by the
    /// unchanged path last. The title is the file name alone.
    /// </summary>
    private static string[] PlayerArguments(string source)
    {
        return new[]
        {
            "-hide_banner",
            "-loglevel", "error",
            "-autoexit",
            "-probesize", "2097152",
            "-analyzeduration", "1000000",
            "-window_title", Path.GetFileName(source),
            "-x", "960",
            "-y", "540",
            "-i", source
        };
    }

    private static ProcessStartInfo CreateStartInfo(string ffplay, string source)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo();
        startInfo.FileName = ffplay;
        startInfo.Arguments = JoinArguments(PlayerArguments(source));
        startInfo.WorkingDirectory = Path.GetDirectoryName(ffplay);
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardError = true;
        // Reading EnvironmentVariables fills the start info with a copy of this process's
        // environment, so this assignment reaches only the child.
        startInfo.EnvironmentVariables[SoftwareRenderVariable] = "software";
        return startInfo;
    }

    /// <summary>
    /// Each value is quoted on its own and joined with single spaces, so the Windows parsing rules
    /// split the string back into the same values.
    /// </summary>
    private static string JoinArguments(string[] values)
    {
        string[] quoted = new string[values.Length];
        for (int index = 0; index < values.Length; index++)
        {
            quoted[index] = QuoteArgument(values[index]);
        }

        return string.Join(" ", quoted);
    }

    /// <summary>
    /// Every value is wrapped in quotes, so empty strings and spaces survive. Backslashes are
    /// counted and doubled only when they end up before a quote.
    /// </summary>
    private static string QuoteArgument(string value)
    {
        StringBuilder builder = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char ch in value)
        {
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }

            if (ch == '"')
            {
                // A quote needs its run of backslashes doubled plus one more to escape it, so a\"b
                // becomes "a\\\"b".
                builder.Append('\\', backslashes * 2 + 1);
                builder.Append('"');
            }
            else
            {
                builder.Append('\\', backslashes);
                builder.Append(ch);
            }

            backslashes = 0;
        }

        // Trailing backslashes are doubled so the closing quote stays a quote, so C:\trailing\
        // becomes "C:\trailing\\".
        builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }

    private static void Require(bool value, string message)
    {
        if (!value)
        {
            throw new InvalidOperationException("Self-test failed: " + message);
        }
    }

    private static void SelfTest()
    {
        string[] samples =
        {
            "", "plain", "two words", "C:\\录像目录\\主播 2026-10-23.ts", "C:\\trailing\\",
            "a\"b", "a\\\"b", "a\\\\\"b", "-i"
        };

        int count;
        // The dummy program name is parsed as argv[0]. That makes the count one more than the
        // samples, and each sample is read from index plus one.
        IntPtr argv = CommandLineToArgvW("test.exe " + JoinArguments(samples), out count);
        if (argv == IntPtr.Zero)
        {
            throw new InvalidOperationException("CommandLineToArgvW failed.");
        }

        try
        {
            Require(count == samples.Length + 1, "argument count");
            for (int index = 0; index < samples.Length; index++)
            {
                string parsed = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, (index + 1) * IntPtr.Size));
                Require(parsed == samples[index], "quoting at index " + index);
            }
        }
        finally
        {
            // The array is freed in finally, so a failed Require does not skip the free.
            LocalFree(argv);
        }

        string source = "C:\\录像目录\\主播 2026-10-23.ts";
        // This value is read before CreateStartInfo runs, so the later comparison shows that
        // building the start info left this process's value unchanged.
        string parentRenderer = Environment.GetEnvironmentVariable(SoftwareRenderVariable);
        ProcessStartInfo startInfo = CreateStartInfo("C:\\Player Folder\\ffplay.exe", source);
        string[] arguments = PlayerArguments(source);
        Require(arguments.Length == 16 && arguments[14] == "-i" && arguments[15] == source, "original input is last and unchanged");
        Require(arguments[8] == "-window_title" && arguments[9] == Path.GetFileName(source), "original filename title");
        Require(!startInfo.UseShellExecute && startInfo.CreateNoWindow && startInfo.RedirectStandardError, "hidden console only");
        Require(startInfo.EnvironmentVariables[SoftwareRenderVariable] == "software", "software rendering");
        Require(Environment.GetEnvironmentVariable(SoftwareRenderVariable) == parentRenderer, "parent environment unchanged");
        Require(!startInfo.Arguments.Contains("-ss") && !startInfo.Arguments.Contains("-hwaccel"), "no seek or hardware decode option");

        string uncPath = "\\\\server\\share\\主播 2026-10-23.ts";
        // Off Windows a backslash is no separator and GetFullPath roots the path under the current
        // folder, so there the path need only be accepted; a refusal still throws.
        Require(NormalizeVideoPath(uncPath) == uncPath || Path.DirectorySeparatorChar != '\\', "ordinary UNC path accepted without network access");

        // Each of these must raise ArgumentException. Any other exception type escapes the loop
        // and fails the self-test through Main's catch.
        string[] rejected =
        {
            "", "--anything", "https://example.com/a.ts", "file:///C:/a.ts",
            "\\\\.\\device.ts", "\\\\?\\GLOBALROOT\\device.ts", "//./device.ts"
        };
        foreach (string candidate in rejected)
        {
            bool wasRejected = false;
            try
            {
                NormalizeVideoPath(candidate);
            }
            catch (ArgumentException)
            {
                wasRejected = true;
            }

            Require(wasRejected, "URI/device/options rejected");
        }
    }
}

using System.Diagnostics;
using System.Text;

/// <summary>
/// Runs the built console program in a folder of its own, writing lines to it and waiting for
/// what it prints.
/// </summary>
public sealed class ProgramRun : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public ProgramRun(string workingDirectory, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BriroZa.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public int ExitCode => _process.ExitCode;

    public void Send(string line) => _process.StandardInput.WriteLine(line);

    /// <summary>Waits until the output holds the text, and fails after ten seconds.</summary>
    public string WaitFor(string text)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!Output.Contains(text))
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"[{text}] never came. Output:\n{Output}");
            Thread.Sleep(20);
        }
        return Output;
    }

    /// <summary>Sends the quit line, or with null closes the program's input, and waits for the end.</summary>
    public string Quit(string quit = "quit")
    {
        if (quit == null)
            _process.StandardInput.Close();
        else
            Send(quit);
        if (!_process.WaitForExit(10000))
            throw new TimeoutException("The program did not quit. Output:\n" + Output);
        _process.WaitForExit();
        return Output;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill();
        _process.Dispose();
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("briroza").FullName;
}

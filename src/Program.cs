/*
 * Keeps one instance of the GBusinessExtractor.exe that sits beside the launcher running, with the
 * launcher's own console window hidden. Main loops: it adopts an already running process of that
 * name or starts one through StartApp, blocks until that process exits, then re-reads a flag file
 * in the temp directory to decide whether to go round again after three seconds or stop. Each step
 * reports through Log, which appends to a temp-directory log and swallows its own errors, so
 * logging cannot break the loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

class GLeadsLauncher
{
    private static readonly string APP_NAME = "GBusinessExtractor.exe";
    private static readonly string LOG_PATH = Path.Combine(Path.GetTempPath(), "GLeads_Launcher.log");
    /// <summary>
    /// Only cleared right before the break, so the loop actually ends through the break.
    /// </summary>
    private static bool _running = true;

    // P/Invoke pour masquer la console
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    // Flag file pour l'option AutoRestart
    private static readonly string AUTO_RESTART_FLAG_PATH = Path.Combine(Path.GetTempPath(), "GLeads_AutoRestart_Flag.txt");

    /// <summary>
    /// Missing file, read errors and any text other than "1" or "true" (any case, trimmed) all
    /// count as disabled. It is read after every exit, so the flag can be toggled while the
    /// launcher runs.
    /// </summary>
    private static bool IsAutoRestartEnabled()
    {
        try
        {
            if (!File.Exists(AUTO_RESTART_FLAG_PATH)) return false;
            string s = File.ReadAllText(AUTO_RESTART_FLAG_PATH).Trim();
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    static void Main(string[] args)
    {
        try
        {
            Console.WriteLine("GLeads Launcher started");
            Log("Launcher started");

            // Masquer la fenêtre console
            var handle = GetConsoleWindow();
            // A zero handle means there is no console window, so nothing is hidden; 0 is the hide
            // command.
            if (handle != IntPtr.Zero)
                ShowWindow(handle, 0); // SW_HIDE = 0

            // Boucle principale - surveille et redémarre l'app
            while (_running)
            {
                try
                {
                    // Vérifier si GBusinessExtractor déjà en cours
                    Process[] existingProcesses = Process.GetProcessesByName("GBusinessExtractor");

                    Process appProcess = null;

                    if (existingProcesses.Length > 0)
                    {
                        // Only the first match is watched. If others exist and AutoRestart is on,
                        // the next pass finds them again.
                        appProcess = existingProcesses[0];
                        Log($"Found existing process: PID {appProcess.Id}");
                    }
                    else
                    {
                        // Lancer GBusinessExtractor
                        appProcess = StartApp();
                        if (appProcess == null)
                        {
                            Log("Failed to start app");
                            Thread.Sleep(5000);
                            // Skips the flag check, so a failed start is retried every five
                            // seconds whatever the AutoRestart setting.
                            continue;
                        }
                    }

                    // Attendre que le process se termine
                    appProcess.WaitForExit();

                    Log($"Process {appProcess.Id} has exited.");
                    appProcess.Dispose();
                    // When a new process was started, this array came back empty at the top of the
                    // pass.
                    foreach (var p in existingProcesses) p.Dispose();

                    // Si AutoRestart est désactivé, on termine et on ne redémarre pas l'application
                    if (!IsAutoRestartEnabled())
                    {
                        Log("AutoRestart is DISABLED. Launcher will now exit and will NOT restart the app.");
                        _running = false; // on marque _running false pour sortir de la boucle
                        break; // on sort proprement
                    }

                    // Redémarrer automatiquement si AutoRestart activé (TOUJOURS, quel que soit le code de sortie)
                    Log("AutoRestart is ENABLED. Will restart in 3 seconds...");
                    // Restarts after any exit code, including a normal close by the user.
                    Thread.Sleep(3000);
                }
                catch (Exception ex)
                {
                    Log($"Error: {ex.Message}");
                    // Errors in a pass skip the flag check and retry after five seconds.
                    Thread.Sleep(5000);
                }
            }
        }
        catch (Exception ex)
        {
            Log($"Fatal error: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves the executable next to the launcher's assembly, kills every running instance with
    /// that base name, pauses, then starts it with shell execute in that directory. Returns null
    /// when the file is missing or anything throws, which Main turns into a retry.
    /// </summary>
    private static Process StartApp()
    {
        try
        {
            string exeDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string appPath = Path.Combine(exeDirectory, APP_NAME);

            if (!File.Exists(appPath))
            {
                Log($"App not found at: {appPath}");
                return null;
            }

            // Avant de lancer une nouvelle instance, tuer toute instance présente de maniere robuste
            string appProcName = Path.GetFileNameWithoutExtension(APP_NAME);
            foreach (var p in Process.GetProcessesByName(appProcName))
            {
                try
                {
                    if (!p.HasExited)
                    {
                        Log($"Killing existing process before restart: PID {p.Id}");
                        p.Kill();
                        // Waits up to five seconds per killed process; one still alive afterwards
                        // is not checked again.
                        p.WaitForExit(5000);
                    }
                }
                catch (Exception ex)
                {
                    Log($"Error killing old process {p.Id}: {ex.Message}");
                }
                finally
                {
                    // In finally so the handle is released even when HasExited or Kill throws.
                    p.Dispose();
                }
            }

            // Petite pause pour s assurer que les handles sont libres
            Thread.Sleep(500);

            // Lancer GBusinessExtractor
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = appPath,
                UseShellExecute = true,
                WorkingDirectory = exeDirectory
            };

            Process appProcess = Process.Start(psi);
            Log($"App started: PID {appProcess.Id} at {appPath}");

            return appProcess;
        }
        catch (Exception ex)
        {
            Log($"Failed to start app: {ex.Message}");
            return null;
        }
    }

    private static void Log(string message)
    {
        try
        {
            // Local time to the second, a " | " separator and CRLF, one line per call.
            string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {message}\r\n";
            File.AppendAllText(LOG_PATH, logEntry);
        }
        catch { }
    }
}
